/*
 * Holds a single public string constant that other code reads as IxleLixConfig.PELLENIX_VERSION.
 */
namespace IxleLix
{
            public class IxleLixConfig

            {
                public const string PELLENIX_VERSION = "1.17.0.2";

    }
}
