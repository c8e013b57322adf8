using System.IO;
using System.Linq;
using Xunit;

namespace ClientClaimer.Tests {
  public class HardwareIdentityTests {
    [Fact]
    public void HardwareCheckCountsIdentifiersWithoutTheirValues() {
      string file=Path.Combine(ProgramTests.Temporary(),"hw.txt");
      Assert.Equal(0, ProgramTests.Run("--hardware-check", file));
      // Only the count is written. A leading BOM is trimmed before comparing.
      Assert.Equal("Hardware identifiers available: 3; raw identifiers not logged.", File.ReadAllText(file).TrimStart('\uFEFF'));
    }

    [Fact]
    public void ReadGivesOneStableDigestForEachKind() {
      var anchors=HardwareIdentity.Read();
      Assert.Equal(new[]{"uuid","board","bios"}, anchors.Select(a => a["kind"]));
      Assert.All(anchors, a => Assert.Matches("^[0-9a-f]{64}$", a["digest"]));
      // Two reads must give equal digests, so a device keeps one identity.
      Assert.Equal(anchors.Select(a => a["digest"]), HardwareIdentity.Read().Select(a => a["digest"]));
    }

    [Fact]
    public void NormalizeDropsPlaceholdersAndFoldsWhitespace() {
      Assert.Null(HardwareIdentity.Normalize("  "));
      Assert.Null(HardwareIdentity.Normalize("To Be Filled By O.E.M."));
      Assert.Null(HardwareIdentity.Normalize("Default string"));
      // Short values and repetitive runs count as placeholders, like blanks and vendor default
      // strings.
      Assert.Null(HardwareIdentity.Normalize("A1B2"));
      Assert.Null(HardwareIdentity.Normalize("AAAA1111"));
      Assert.Null(HardwareIdentity.Normalize("0123456789"));
      // Values are upper-cased and trimmed, and each whitespace run becomes one space.
      Assert.Equal("PF2A 9KX7", HardwareIdentity.Normalize(" pf2a \t 9kx7 "));
    }
  }
}
