using Xunit;

namespace TorteVo.Tests
{
    public class AboutTests
    {
        /// <summary>
        /// The About box shows this image; it loads only when the build has put the bitmap and the
        /// reader of its preserialized form beside the program.
        /// </summary>
        [Fact]
        public void TheAboutBoxImageLoadsFromTheProgramsResources()
        {
            var image = Properties.Resources.zendaren;

            Assert.Equal(96, image.Width);
        }
    }
}
