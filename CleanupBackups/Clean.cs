namespace CleanupBackups
{
    public class Clean
    {
        /// <summary>
        /// Returns one hard-coded string, so every call yields the identical value.
        /// </summary>
        public string Get()
        {
            return "AF1ACAE7-0EE9-4F4D-9F01-738427C7B57A";
        }
    }
}
