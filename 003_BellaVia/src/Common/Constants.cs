/*
 * Holds the program's fixed values: service addresses, file locations under the application
 * folder, file layout versions, licensing and hashing parameters, the built-in custom rules list,
 * and timing and lookup-history limits. The folder paths are static fields rather than constants
 * because they are built from GenericMethods.ApplicationFolder when the class is first used.
 */
using BellaVia.DomainAccess;
using System;
using System.Text;

namespace BellaVia.Common
{
	public static class Constants
	{
		public const string RALNOTO_VERSION_TAG = "v16.currentversion.ralnoto.quavevo.com";

		public const string LICENSE_EXPIRES_CHECK_URL = "https://www.quavevo.com/licenseserver/ralnoto/v16/expires";

		public const string LIST_BASE_URL = "https://cdn.example/ralnoto/v16/lists/";
		public const string PRODUCT_HELP_URL = "https://www.quavevo.com/ralnoto/help/";
		public const string PRODUCT_EULA_URL = "https://www.quavevo.com/eula/";
		public const string PRODUCT_REPORT_DOMAIN_URL = "https://www.quavevo.com/ralnoto/reportdomain/";
		public const string PRODUCT_MAIN_URL = "https://www.quavevo.com/ralnoto/";
		public const string PRODUCT_DOWNLOAD_URL = "https://cdn.example/ralnoto/v16/";

		public static string LOG_DIR = System.IO.Path.Combine(GenericMethods.ApplicationFolder, "Log");
		public static string SETTINGS_FULL_PATH = System.IO.Path.Combine(GenericMethods.ApplicationFolder, "Config", "Settings.xml");
		public static string LISTS_DIR = System.IO.Path.Combine(GenericMethods.ApplicationFolder, "Lists");

		public const string DEFAULT_TEST_DOMAIN = "quavevo.com";
		public const int SETTINGS_FILE_LAYOUT_VERSION = 1;
		/// <summary>
		/// This is a char because AccessList.LoadList compares it with the first character of a
		/// list file's header, and AccessList.SaveList writes it back as that character.
		/// </summary>
		public const char LIST_FILE_LAYOUT_VERSION_SUPPORTED = '1';

		public static DateTime OFFSET_DATETIME = new DateTime(2015, 3, 1, 0, 0, 0);
		public const string LICENSE_VALID_CHARS = "ABCDEFGHKPRSTXYZ123456789";
		public static byte[] HMAC_PBKDF_KEY = Encoding.ASCII.GetBytes("HMAC_PBKDF_KEY_PLACEHOLDER");
		public const int PBKDF_ITERATIONS = 90000;
		public const int DAYS_IN_TRIAL_PERIOD = 15;

		/// <summary>
		/// The built-in custom list has ID "my", is enabled and has version 1, so
		/// AccessList.GetListPath places its file at "my.list" in the lists folder.
		/// </summary>
		public static AccessListInfo MY_LIST = new AccessListInfo("my", "My Custom Rules", true, 1);
		/// <summary>
		/// AccessList.IsListed puts this before every domain suffix it hashes, so changing it stops
		/// every stored hash rule from matching.
		/// </summary>
		public const string DOMAIN_HASH_KEY = "DOMAIN_HASH_KEY_PLACEHOLDER";

		public const int NETWORK_SETTLEMENT_DURATION = 2000; //Milliseconds
		public const int WAIT_FOR_INIT_SERVICE_DURATION_SEC = 20; //Secs
		public const int MAX_PROCESSED_DOMAIN_LOOKUP_HISTORY = 50;
		public const int MAX_CACHE_LOOKUP_HISTORY_MULTIPLE = 2;
	}
}
