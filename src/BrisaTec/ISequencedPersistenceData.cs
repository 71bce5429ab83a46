/*
 * Persistence data that also carries a long sequence number, readable and writable through the
 * interface.
 */
using System.Collections.Immutable;

using BrisaTec;


namespace BrisaTec
{
    public interface ISequencedPersistenceData : IPersistenceData
    {
        long PersistenceSequenceNumber { get; set; }
    }
}
