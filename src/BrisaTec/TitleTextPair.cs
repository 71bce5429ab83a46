/*
 * Pairs a title with body text as a value whose equality compares both strings' contents, so
 * separately built pairs holding the same strings are equal.
 */
using UnityEngine;

namespace BrisaTec
{
    public struct TitleTextPair
    {
        public string Title;
        public string Text;

        public TitleTextPair(string title, string text)
        {
            Title = title;
            Text = text;
        }

        public static bool operator ==(TitleTextPair a, TitleTextPair b)
        {
            return a.Title == b.Title && a.Text == b.Text;
        }

        public static bool operator !=(TitleTextPair a, TitleTextPair b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a boxed TitleTextPair, including null, is unequal.
            return obj is TitleTextPair && this == (TitleTextPair)obj;
        }

        public override int GetHashCode()
        {
            // A null string adds 0 to the hash, so a pair with both strings null hashes to 0.
            return (Title != null ? Title.GetHashCode() : 0) ^ (Text != null ? Text.GetHashCode() : 0);
        }
    }
}
