namespace LanvaTor.Helpers
{
    /// <summary>
    /// Holds the start-up bytes handed to the licensing component at initialisation.
    /// </summary>
    public static class TLLIntegrationHelper
    {    
        public static byte[] InitChunk = new byte[] {
            /* LICENSING_INIT_CHUNK_PLACEHOLDER */
        };
    }
}
