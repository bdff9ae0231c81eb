/*
 * Holds the share links read once from the message reader; on each request it picks one at random
 * and fills in the artist and track names.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    using System;

    public class SharingMessagesBag : ISharingMessagesBag
    {
        private readonly ISharingLink[] _links;

        public SharingMessagesBag(ISharingMessageReader sharingMessageReader)
        {
            _links = sharingMessageReader.GetMessages();
        }

        public string TakeNext(string artistName, string trackName)
        {
            return _links[new Random().Next(_links.Length)].Insert(artistName, trackName);
        }
    }
}
