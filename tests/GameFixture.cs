using Xunit;

namespace OutwardConstructionKit.Tests
{
    // Placeholder until the lead's fixture lands: it boots the stand-in game with KitPlugin once per process.
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    public class GameFixture
    {
        public string Root { get; }
        public string DataPath { get; }
    }
}
