/*
 * Three property sources numbered 0 to 2; an unset value is zpNone.
 */
namespace eDocDefinitions
{
    public enum ZonalPropertiesSource
    {
        zpNone = 0,
        zpSharePoint = 1,
        zpCustom = 2,
    }
}
