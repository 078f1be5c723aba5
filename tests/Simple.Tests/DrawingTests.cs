/*
 * Checks that the code generator returns four characters drawn from its comma-separated
 * CharCollection and follows a replaced set. It also checks that it renders text into a 90 by 32
 * bitmap in which at least one pixel differs from the WhiteSmoke background.
 */
using System.Drawing;
using System.Linq;
using Simple.Drawing;
using Xunit;

namespace Simple.Tests
{
    public class DrawingTests
    {
        [Fact]
        public void RandomCharAndCreateCode()
        {
            var code = new ValidateCode();
            string text = code.RandomChar();
            Assert.Equal(4, text.Length);
            Assert.All(text, c => Assert.Contains(c.ToString(), code.CharCollection.Split(',')));

            code.CharCollection = "x,Y";
            Assert.Matches("^[xY]{4}$", code.RandomChar());

            using (Bitmap map = code.CreateCode(text))
            {
                Assert.Equal(new Size(90, 32), map.Size);
                var background = Color.WhiteSmoke.ToArgb();
                // Scans all 90 × 32 pixels; a single pixel off the background is enough to show
                // something was drawn.
                bool drawn = Enumerable.Range(0, 90).Any(x => Enumerable.Range(0, 32).Any(y => map.GetPixel(x, y).ToArgb() != background));
                Assert.True(drawn);
            }
        }
    }
}
