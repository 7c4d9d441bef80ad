/*
 * Declares six GUID-formatted string identifiers for capacity, retrieved, system-folder,
 * additional and other-backup categories; as const fields, their values are compiled into every
 * caller, so changing one means rebuilding those callers.
 */
namespace QuateLix
{
    public class CategoryConstants
    {
        public const string TOTAL_CAPACITY_ID = "2524293C-5F31-43ab-BD73-B59D5DDC4253";
        public const string FREE_CAPACITY_ID = "2B2E1227-6BE4-4070-A1C1-832B18463A1E";
        public const string RETRIEVED_ID = "3240F0E8-632C-405A-B9E1-FF66E92A096A";
        public const string SYSTEM_FOLDER_ID = "0CDC103E-20E6-4708-A44C-240DF68A0C71";
        public const string ADDITIONAL_ID = "3231EBCA-AF6D-49DB-A66E-8A065EB7AAD2";
        public const string OTHER_BACKUPS_ID = "EC86D9F4-5A10-493F-B6B0-B7128E46A5CC";
    }
}
