using System.IO;
using OBDALIA.Analytics;
using Xunit;

namespace OBDALIA.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void ReadsChangesAndWritesAFile()
        {
            var fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "[main]\nname = value\nempty=\n");
            var ini = new IniFile();

            Assert.True(ini.ReadFile(fileName));
            ini.SetEntry("main", "name", "changed");
            ini.SetEntry("other", "blank", " ");
            Assert.True(ini.WriteFile(fileName));

            Assert.Equal(new[] { "", "[main]", "name=changed", "empty=", "", "[other]", "blank=" }, File.ReadAllLines(fileName));
            File.Delete(fileName);
        }

        [Fact]
        public void RefusesAMissingFileAndALineWithTwoEntries()
        {
            var fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "[main]\na=1 b=2\n");

            Assert.False(new IniFile().ReadFile(fileName));
            File.Delete(fileName);
            Assert.False(new IniFile().ReadFile(fileName));
        }
    }
}
