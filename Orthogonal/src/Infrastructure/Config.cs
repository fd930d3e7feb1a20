namespace Orthogonal.Infrastructure
{
    /// <summary>
    /// Settings shared by the whole store; AspectsDataStore.LoadConfig sets the two entity ones.
    /// </summary>
    public static class Config
    {
        public static bool SERIALIZE_ENTITY = false;
        public static bool ENTITY_SERIALIZE_COMPRESS_DATA = false;
        public static string ENTITY_KEY_TERM_NAME = "_key";
        public static int MAX_FLUSH_COUNT = 1000;
        public static int MAX_RETURNED = 1000;
    }
}
