/*
 * Keeps one shared PlayerDigest per player id, each wrapping an immutable Digest of id, name,
 * picture and sequence number. PlayerDigestManager indexes these wrappers by id and by name.
 * AddOrUpdate creates a wrapper the first time an id is seen; after that it swaps in the incoming
 * Digest only when its Seq is larger, so anyone holding the wrapper sees the newer data. A wrapper
 * serializes to JSON as its inner Digest.
 */
using System;
using System.Collections.Concurrent;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class PlayerDigest : IJsonCustomSerialize
  {
    [System.Serializable]
    public class Digest
    {
      public readonly DBID    Dbid;
      public readonly string  Name;
      public readonly GUID    Pic;
      public readonly long    Seq;

      private Digest() { }
      public Digest(DBID dbid, string name, GUID pic, long seq)
      {
        Dbid  = dbid;
        Name  = name;
        Pic   = pic;
        Seq   = seq;
      }
    }
    /// <summary>
    /// The manager replaces this in place when a newer Seq arrives, so every holder of this wrapper
    /// shares the change.
    /// </summary>
    public  Digest          value  { get; set; }
    private PlayerDigest() { }
    public PlayerDigest(Digest v)
    {
      value = v;
    }
    
    public DBID    Dbid    { get { return value.Dbid; } }
    public string  Name    { get { return value.Name; } }
    public GUID    Pic     { get { return value.Pic;  } }
    public bool    IsValid { get { return (value != null && value.Dbid != DBID.Invalid); } }

    bool IJsonCustomSerialize.Write(Json.WriteContext context)
    {
      return Json.WriteClassOrStruct(value, context);
    }

    bool IJsonCustomSerialize.Parse(Json.ReadContext context)
    {
      Digest parsed;
      if(!XDebug.Verify(Json.Parse(context, out parsed) && parsed != null))
      {
          // A failed or null parse stores a placeholder with an invalid id, so IsValid reads false
          // and value is never left null.
          value = new Digest(DBID.Invalid, "", GUID.Invalid, 0);
          return false;
      }
      value = parsed;
      return true;
    }
  }
    
  public class PlayerDigestManager
  {
      private ConcurrentDictionary<DBID,   PlayerDigest> digests = new ConcurrentDictionary<DBID,   PlayerDigest>();
      private ConcurrentDictionary<string, PlayerDigest> names   = new ConcurrentDictionary<string, PlayerDigest>();
      
      public PlayerDigest AddOrUpdate(PlayerDigest.Digest digest)
      {
        if(!XDebug.Verify(digest != null && digest.Dbid != DBID.Invalid && !string.IsNullOrEmpty(digest.Name)))
        {
          return null;
        }
        PlayerDigest pd;
        lock(this)
        {
          // Holding the lock keeps the id write and the name write together. For example, if the
          // stored Seq is 5, an incoming Seq of 7 replaces the stored Digest, but an incoming Seq
          // of 5 keeps it.
          pd = digests.AddOrUpdate(digest.Dbid, (DBID k, PlayerDigest.Digest i) => new PlayerDigest(i), update, digest);
          // This is a reference comparison, true only when the incoming Digest was added or won
          // the Seq check, so stale data never moves a name entry.
          if(pd.value == digest)
          {
            names[digest.Name] = pd;
          }
        }
        return pd;
      }

      public PlayerDigest AddOrUpdate(PlayerDigest playerDigest)
      {
        if(!XDebug.Verify(playerDigest != null))
        {
          return null;
        }
        return AddOrUpdate(playerDigest.value);
      }

      public PlayerDigest AddOrUpdate(PlayerDigest.Digest digest, ref bool changed)
      {
        if(!XDebug.Verify(digest != null && digest.Dbid != DBID.Invalid && !string.IsNullOrEmpty(digest.Name)))
        {
          return null;
        }
        PlayerDigest pd;
        lock (this)
        {
          pd = digests.AddOrUpdate(digest.Dbid, (DBID k, PlayerDigest.Digest i) => new PlayerDigest(i), update, digest);
          if (pd.value == digest)
          {
            // This is only ever set to true and never cleared, so the caller must start it at
            // false.
            changed = true;
            names[digest.Name] = pd;
          }
        }
        return pd;
      }

      public PlayerDigest AddOrUpdate(PlayerDigest playerDigest, ref bool changed)
      {
        if (!XDebug.Verify(playerDigest != null))
        {
          return null;
        }
        return AddOrUpdate(playerDigest.value, ref changed);
      }

      private PlayerDigest update(DBID dbid, PlayerDigest existing, PlayerDigest.Digest incoming)
      {
        if (incoming.Seq > existing.value.Seq)
        {
          existing.value = incoming;
        }
        return existing;
      }
  }
}
