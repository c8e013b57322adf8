using Xunit;

namespace ClientClaimer.Tests {
  public class HardwareIdentityTests {
    [Fact]
    public void NormalizeDropsPlaceholdersAndFoldsWhitespace() {
      Assert.Null(HardwareIdentity.Normalize("  "));
      Assert.Null(HardwareIdentity.Normalize("To Be Filled By O.E.M."));
      Assert.Null(HardwareIdentity.Normalize("Default string"));
      Assert.Null(HardwareIdentity.Normalize("A1B2"));
      Assert.Null(HardwareIdentity.Normalize("AAAA1111"));
      Assert.Null(HardwareIdentity.Normalize("0123456789"));
      Assert.Equal("PF2A 9KX7", HardwareIdentity.Normalize(" pf2a \t 9kx7 "));
    }
  }
}
