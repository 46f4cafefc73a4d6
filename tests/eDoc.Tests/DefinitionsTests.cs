/*
 * Checks the stored values of the eDocDefinitions enums: LorlevoLanguage must hold 0 to 57, and
 * each enum's default must be its named member.
 */
using System;
using System.Linq;
using eDocDefinitions;
using Xunit;

namespace eDoc.Tests
{
    public class DefinitionsTests
    {
        [Fact]
        public void StoredValuesHold()
        {
            // GetValues lists every value in order, so a gap, duplicate or renumbering breaks the
            // match with 0..57.
            Assert.Equal(Enumerable.Range(0, 58), Enum.GetValues(typeof(LorlevoLanguage)).Cast<int>());
            Assert.Equal(57, (int)LorlevoLanguage.wl_THAI);
            Assert.Equal(LorlevoLanguage.wl_CHINESE_SIMPLIFIED, default(LorlevoLanguage));
            Assert.Equal(ZonalPropertiesSource.zpNone, default(ZonalPropertiesSource));
            Assert.Equal(ZoneStateEnum.zcField, default(ZoneStateEnum));
            Assert.Equal(ZoneTemplateSource.scUser, default(ZoneTemplateSource));
        }
    }
}
