using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalmeTro;
using Xunit;

namespace CalmeTro.Tests
{
    /// <summary>
    /// The controls are made on the window's own thread, as the program makes them: one made first
    /// on a test's thread would take the thread that Windows Forms posts the workers' ends to.
    /// </summary>
    public class StyleTests
    {
        class PaintedBox : GroupBox
        {
            public void PaintPart(Graphics g, Rectangle clip)
            {
                OnPaint(new PaintEventArgs(g, clip));
            }
        }

        [Fact]
        public void AGroupBoxTitleIsUnderlinedAtItsTopWhenOnlyPartOfItIsRepainted()
        {
            using (Bitmap bitmap = new Bitmap(200, 100))
            {
                TestApp.OnUI(() =>
                {
                    PaintedBox box = new PaintedBox() { Text = "Terminal", Size = new Size(200, 100) };
                    PattyCakesStyle.StyleControl(box);
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        box.PaintPart(g, new Rectangle(100, 60, 50, 30));
                    }
                });

                Assert.Contains(Enumerable.Range(0, 40), y => bitmap.GetPixel(10, y).ToArgb() == PattyCakesStyle.PattyOrange.ToArgb());
            }
        }

        [Fact]
        public void ATextBoxInAGroupBoxIsStyledLikeOneOnTheForm()
        {
            string szFontName = PattyCakesStyle.pattyfontname;
            Font fontTiny = PattyCakesStyle.poppinsTinySmall;
            // This machine lacks the style's font: DejaVu Serif stands in for it.
            PattyCakesStyle.pattyfontname = "DejaVu Serif";
            PattyCakesStyle.poppinsTinySmall = new Font("DejaVu Serif", 8);
            try
            {
                Color colorBack = Color.Empty;
                TestApp.OnUI(() =>
                {
                    GroupBox box = new GroupBox();
                    TextBox txtBox = new TextBox();
                    box.Controls.Add(txtBox);

                    PattyCakesStyle.StyleControl(box);
                    colorBack = txtBox.BackColor;
                });

                Assert.Equal(PattyCakesStyle.TextLight, colorBack);
            }
            finally
            {
                PattyCakesStyle.pattyfontname = szFontName;
                PattyCakesStyle.poppinsTinySmall = fontTiny;
            }
        }
    }
}
