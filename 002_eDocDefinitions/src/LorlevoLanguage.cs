/*
 * Defines 58 named language codes, numbered 0 to 57 without gaps, so a language can be held,
 * compared, or cast to and from an int.
 */
namespace eDocDefinitions
{
    public enum LorlevoLanguage
    {
        /// <summary>
        /// An unset field of this type holds 0, so it reads as wl_CHINESE_SIMPLIFIED rather than as
        /// no language.
        /// </summary>
        wl_CHINESE_SIMPLIFIED = 0,
        wl_CHINESE_TRADITIONAL = 1,
        wl_CZECH = 2,
        wl_DANISH = 3,
        wl_DUTCH = 4,
        wl_ENGLISH = 5,
        wl_FINNISH = 6,
        wl_FRENCH = 7,
        wl_GERMAN = 8,
        wl_GREEK = 9,
        wl_HUNGARIAN = 10,
        wl_ITALIAN = 11,
        wl_JAPANESE = 12,
        wl_KOREAN = 13,
        wl_NORWEGIAN = 14,
        wl_POLISH = 15,
        wl_PORTUGUESE = 16,
        wl_RUSSIAN = 17,
        wl_SPANISH = 18,
        wl_SWEDISH = 19,
        wl_TURKISH = 20,
        /// <summary>
        /// Values 0 to 20 follow the names' alphabetical order, but from here on they do not, so a
        /// number cannot be worked out from a name's place in the alphabet.
        /// </summary>
        wl_INDONESIAN = 21,
        wl_ROMANIAN = 22,
        wl_SLOVENIAN = 23,
        wl_SERBIAN = 24,
        wl_TAGALOG = 25,
        wl_VIETNAMESE = 26,
        wl_UKRAINIAN = 27,
        wl_SLOVAKIAN = 28,
        wl_BULGARIAN = 29,
        wl_LATVIAN = 30,
        wl_LITHUANIAN = 31,
        wl_CATALAN = 32,
        wl_HEBREW = 33,
        wl_ARABIC = 34,
        wl_AFRICAANS = 35,
        wl_ALBANIAN = 36,
        wl_AZERBAIJANI = 37,
        wl_BASQUE = 38,
        wl_BELARUSIAN = 39,
        wl_BENGALI = 40,
        wl_CHEROKEE = 41,
        wl_CROATIAN = 42,
        wl_ESPERANTO = 43,
        wl_ESTONIAN = 44,
        wl_FRANKISH = 45,
        wl_GALICIAN = 46,
        wl_HINDI = 47,
        wl_ICELANDIC = 48,
        wl_KANNADA = 49,
        wl_MACEDONIAN = 50,
        wl_MALAY = 51,
        wl_MALAYALAM = 52,
        wl_MALTESE = 53,
        wl_SWAHILI = 54,
        wl_TAMIL = 55,
        wl_TELUGU = 56,
        /// <summary>
        /// Casting an int outside 0 to 57 still compiles and runs, but gives a value that matches
        /// no member.
        /// </summary>
        wl_THAI = 57,
    }
}
