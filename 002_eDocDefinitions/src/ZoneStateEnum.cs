/*
 * Three zone states numbered 0 to 2; an unset value is zcField.
 */
namespace eDocDefinitions
{
    public enum ZoneStateEnum
    {
        zcField = 0,
        zcAnchor = 1,
        zcMixed = 2,
    }
}
