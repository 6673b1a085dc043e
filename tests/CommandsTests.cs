using Xunit;

namespace FenteMex.Tests
{
    public class CommandsTests
    {
        [Fact]
        public void BuildsTheDecoderVolumeExample()
        {
            string line = Commands.Build("Decoder", 7, "volume", "40", (role, id, field) =>
                role == "Decoder" && id == 7 && field == "ol" ? "1" :
                role == "Decoder" && id == 7 && field == "model" ? "IPE-200UD-TZ" : "");
            Assert.Equal("TKA SET DEC 007 AUOUTVOL 40", line);
        }
    }
}
