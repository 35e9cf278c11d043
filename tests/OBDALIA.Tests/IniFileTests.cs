/*
 * These tests round-trip IniFile through temporary files. ReadFile and WriteFile report failure as
 * false instead of throwing, and the written file is compared line by line, including its blank
 * lines.
 */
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
            // Spaces around '=' and after a value are removed, but the inner space in "a-b c" is
            // kept. An empty value is allowed.
            File.WriteAllText(fileName, "[main]\nname = value\nempty=\nserver = 127.0.0.1:80/a-b c \n");
            var ini = new IniFile();

            Assert.True(ini.ReadFile(fileName));
            ini.SetEntry("main", "name", "changed");
            // A value made only of spaces is written as an empty value.
            ini.SetEntry("other", "blank", " ");
            Assert.True(ini.WriteFile(fileName));

            // The output starts with a blank line and puts a blank line before each later section.
            // The new section is written after the existing one, and existing keys keep their
            // order.
            Assert.Equal(new[] { "", "[main]", "name=changed", "empty=", "server=127.0.0.1:80/a-b c", "", "[other]", "blank=" }, File.ReadAllLines(fileName));
            File.Delete(fileName);
        }

        [Fact]
        public void RefusesAMissingFileALineWithTwoEntriesAndAKeyBeforeAnySection()
        {
            var fileName = Path.GetTempFileName();
            // Two key=value pairs on one line make the read fail. So does a key before any section
            // header, and so does a file that no longer exists.
            File.WriteAllText(fileName, "[main]\na=1 b=2\n");

            Assert.False(new IniFile().ReadFile(fileName));
            File.WriteAllText(fileName, "a=1\n[main]\n");
            Assert.False(new IniFile().ReadFile(fileName));
            File.Delete(fileName);
            Assert.False(new IniFile().ReadFile(fileName));
        }

        [Fact]
        public void ARepeatedKeyOverwritesTheValue()
        {
            var fileName = Path.GetTempFileName();
            // A repeated key within one section gives no error; the later value replaces the
            // earlier one.
            File.WriteAllText(fileName, "[main]\nname=first\nname=second\n");
            var ini = new IniFile();

            Assert.True(ini.ReadFile(fileName));
            Assert.Equal("second", ini.Sections["main"]["name"]);
            File.Delete(fileName);
        }
    }
}
