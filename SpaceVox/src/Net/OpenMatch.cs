namespace SpaceVox.Net
{
    // One open lobby found by matchmaking, as much as the picker needs to list it and be told
    // whether there is room.
    public struct OpenMatch
    {
        public string id;
        public string host;
        /// <summary>
        /// Room exists only while players is below maxPlayers.
        /// </summary>
        public int players;
        public int maxPlayers;
    }
}
