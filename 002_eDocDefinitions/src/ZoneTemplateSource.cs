/*
 * Three template sources numbered 0 to 2; an unset value is scUser.
 */
namespace eDocDefinitions
{
    public enum ZoneTemplateSource
    {
        scUser = 0,
        scLibrary = 1,
        scSite = 2,
    }
}
