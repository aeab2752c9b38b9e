/*
 * Applies a dark theme with orange accents to Windows Forms controls. StyleForm colours the form
 * and passes each direct child to StyleControl, which sets colours and fonts by control type and
 * recurses only into GroupBox children. ComboBoxes and GroupBoxes also get event handlers,
 * combo_DrawItem and PaintBorderlessUnderlineGroupBox, that redraw them on every paint. MenuStrips
 * get a renderer driven by the nested colour table. All colours and fonts are shared static
 * fields, read when a control is styled or painted.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace CalmeTro
{
    class PattyCakesStyle
    {
        /// <summary>
        /// StyleControl compares a control's font name with this value to decide whether to skip
        /// the control's per-type styling.
        /// </summary>
        public static string pattyfontname = "Poppins-Regular";

        public static Color PattyNinjaDark = ColorTranslator.FromHtml("#1C212E");
        public static Color PattyBatmanDark = ColorTranslator.FromHtml("#30384C");
        public static Color PattyOrange = ColorTranslator.FromHtml("#E55315");
        public static Color TextDark = Color.Black;
        public static Color TextLight = Color.White;

        public static Color ComboBack = Color.White;
        public static Color ComboText = Color.Black;
        /// <summary>
        /// Selected combo items use the same background as buttons.
        /// </summary>
        public static Color ComboBackHighlight = PattyBatmanDark;
        public static Color ComboTextHighlight = Color.White;

        /// <summary>
        /// These sizes are in points, the default unit of this Font constructor.
        /// </summary>
        public static Font poppinsTinySmall = new Font(pattyfontname, 8);
        public static Font poppinsSmall = new Font(pattyfontname, 9);
        public static Font poppinsLarge = new Font(pattyfontname, 12);

        /// <summary>
        /// Colour table for the MenuStrip renderer: the strip, borders and image margin match the
        /// form background, and hovered or pressed items turn orange.
        /// </summary>
        internal class PattyMenuStripColorTable : ProfessionalColorTable
        {
            public override Color MenuStripGradientBegin
            {
                get
                {
                    return PattyNinjaDark;
                }
            }

            public override Color MenuStripGradientEnd
            {
                get
                {
                    return PattyNinjaDark;
                }
            }

            public override Color MenuBorder
            {
                get
                {
                    return PattyNinjaDark;
                }
            }

            public override Color MenuItemBorder
            {
                get
                {
                    return PattyNinjaDark;
                }
            }

            /// <summary>
            /// Begin, middle and end are the same colour, so the pressed gradient renders as a
            /// solid fill.
            /// </summary>
            public override Color MenuItemPressedGradientBegin
            {
                get
                {
                    return PattyOrange;
                }
            }

            public override Color MenuItemPressedGradientMiddle
            {
                get
                {
                    return PattyOrange;
                }
            }

            public override Color MenuItemPressedGradientEnd
            {
                get
                {
                    return PattyOrange;
                }
            }

            public override Color MenuItemSelectedGradientBegin
            {
                get
                {
                    return PattyOrange;
                }
            }

            public override Color MenuItemSelectedGradientEnd
            {
                get
                {
                    return PattyOrange;
                }
            }

            public override Color MenuItemSelected
            {
                get
                {
                    return PattyOrange;
                }
            }

            /// <summary>
            /// A dark image margin keeps the drop-down's left column the same colour as the rest of
            /// the menu.
            /// </summary>
            public override Color ImageMarginGradientBegin
            {
                get
                {
                    return PattyNinjaDark;
                }
            }

            public override Color ImageMarginGradientMiddle
            {
                get
                {
                    return PattyNinjaDark;
                }
            }

            public override Color ImageMarginGradientEnd
            {
                get
                {
                    return PattyNinjaDark;
                }
            }
        }

        public static void StyleForm(Form frm)
        {
            // Returns without touching a disposed form.
            if (frm.IsDisposed) return;

            frm.BackColor = PattyNinjaDark;


            // Only the form's direct children are visited here, and StyleControl recurses further
            // only into GroupBox children.
            foreach (Control c in frm.Controls)
            {
                StyleControl(c);
            }
        }

        public static void StyleControl(Control c)
        {

            if (c.IsDisposed) return;

            // This is set before the early return below, so even skipped controls get the dark
            // background.
            c.BackColor = PattyNinjaDark;


            // Skips all per-type styling when the control already uses the theme font in a Font
            // object other than its parent's. With no parent, the comparison is against null, so
            // only the font name decides.
            if (c.Font.Name == pattyfontname && c.Font != c.Parent?.Font) return;
            



            // These are separate ifs, not else-ifs, so a control that matches several types gets
            // each matching block in order.
            if (c is TextBox)
            {
                c.BackColor = TextLight;
                c.ForeColor = TextDark;
            }

            if (c is MenuStrip)
            {
                c.ForeColor = TextLight;
                MenuStrip ms = (MenuStrip)c;
                
                ms.RenderMode = ToolStripRenderMode.Professional;
                ms.Renderer = new ToolStripProfessionalRenderer(new PattyMenuStripColorTable());
                
            }

            // CheckBox and RadioButton derive from ButtonBase, not Button, so they skip this block
            // and are handled below.
            if (c is Button)
            {
                Button btn = (Button)c;
                // Only the font family changes; the button keeps its existing point size.
                btn.Font = new Font(pattyfontname, btn.Font.Size);

                btn.ForeColor = TextLight;
                btn.BackColor = PattyBatmanDark;
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.CheckedBackColor = PattyBatmanDark;
                btn.FlatAppearance.BorderColor = PattyBatmanDark;
                btn.FlatAppearance.MouseOverBackColor = PattyOrange;
            }

            if (c is GroupBox)
            {
                GroupBox gb = (GroupBox)c;

                gb.Font = poppinsTinySmall;
                gb.BackColor = PattyNinjaDark;

                // The paint handler replaces the standard frame with a dark fill, an orange
                // underline and the caption.
                c.Paint += PaintBorderlessUnderlineGroupBox;

                // Children of a GroupBox are not in the form's Controls, so they are styled only
                // through this recursion.
                foreach (Control cc in gb.Controls)
                {
                    StyleControl(cc);
                }
            }

            if (c is DateTimePicker)
            {
                c.BackColor = TextLight;
                c.ForeColor = TextDark;
            }

            if (c is ListBox)
            {
                ListBox lb = (ListBox)c;
                lb.BackColor = TextLight;
                lb.ForeColor = TextDark;
            }

            if (c is ComboBox)
            { 
                ComboBox cb = (ComboBox)c;
                cb.BackColor = TextLight;
                cb.ForeColor = TextDark;
                cb.DropDownStyle = ComboBoxStyle.DropDown;
                cb.FlatStyle = FlatStyle.Flat;

                // OwnerDrawFixed makes the ComboBox raise DrawItem for each item, which
                // combo_DrawItem handles using the Combo* colours.
                cb.DrawMode = DrawMode.OwnerDrawFixed;
                cb.DrawItem += combo_DrawItem;
            }

            if (c is CheckBox)
            {
                CheckBox cb = (CheckBox)c;
                cb.Font = poppinsTinySmall;
                cb.ForeColor = TextLight;
            }

            if (c is RadioButton)
            {
                RadioButton rb = (RadioButton)c;
                rb.Font = poppinsTinySmall;
                rb.ForeColor = TextLight;
            }

            if (c is Label)
            {
                c.Font = poppinsSmall;
                c.ForeColor = TextLight;
            }

            if (c is ProgressBar)
            {
            }

            // A LinkLabel is also a Label, so the Label block has already set poppinsSmall. The
            // new font therefore keeps size 9, giving Poppins-Regular at 9 points.
            if (c is LinkLabel)
            {
                LinkLabel ll = (LinkLabel)c;
                
                ll.LinkColor = PattyOrange;
                ll.VisitedLinkColor = PattyOrange;
                ll.Font = new Font(pattyfontname, ll.Font.Size);
                
            }

            if (c is ListView)
            {
                c.ForeColor = PattyNinjaDark;
                c.BackColor = TextLight;
            }
        }

        private static void combo_DrawItem(object sender, DrawItemEventArgs e)
        {
            // DrawItem can arrive with index -1 when there is no item to draw, and indexing Items
            // with it would throw.
            if (e.Index < 0) return;

            ComboBox cb = sender as ComboBox;

            string text = cb.GetItemText(cb.Items[e.Index]);

            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                e.Graphics.FillRectangle(new SolidBrush(ComboBackHighlight), e.Bounds);
                // Text is drawn from the top-left corner of the item bounds, with no vertical
                // centring.
                e.Graphics.DrawString(text, e.Font, new SolidBrush(ComboTextHighlight), new Point(e.Bounds.X, e.Bounds.Y));
            }
            else
            {
                e.Graphics.FillRectangle(new SolidBrush(ComboBack), e.Bounds);
                e.Graphics.DrawString(text, e.Font, new SolidBrush(ComboText), new Point(e.Bounds.X, e.Bounds.Y));
            }

            // Draws the focus rectangle only when the item's state calls for it.
            e.DrawFocusRectangle();
        }

        private static void PaintBorderlessUnderlineGroupBox(object sender, PaintEventArgs p)
        {
            GroupBox box = (GroupBox)sender;
            // Reasserts the small font so the text measurement and drawing below use the same
            // font.
            box.Font = poppinsTinySmall;
            p.Graphics.Clear(SystemColors.Control);



            Size txtSize = TextRenderer.MeasureText(box.Text, box.Font);



            // ClientRectangle starts at (0,0), so the dark fill covers the whole box.
            Rectangle borderRect = box.ClientRectangle;
            p.Graphics.FillRectangle(new SolidBrush(PattyNinjaDark), borderRect);



            Pen pen = new Pen(PattyOrange);
            pen.Width = 2;

            // The caption area starts 3 px in, is 3 px wider than the measured text and is as tall
            // as the text. For text measuring 60×14 this gives a rectangle at x=3 that is 63 wide
            // and 14 tall.
            Rectangle textRect = box.ClientRectangle;
            textRect.X = textRect.X + 3;
            textRect.Width = txtSize.Width + 3;
            textRect.Height = txtSize.Height;
            p.Graphics.FillRectangle(new SolidBrush(PattyNinjaDark), textRect);


            
            // The underline runs from the left edge at the text's height to the middle of the box,
            // ending 1 px lower. For a box 200 wide with text 14 high, it goes from (0,14) to
            // (100,15).
            int midPoint = ((borderRect.Width / 2));
            p.Graphics.DrawLine(pen ,borderRect.X, borderRect.Y + textRect.Height, midPoint, borderRect.Y + textRect.Height + 1);





            
            // The caption is drawn last so it sits above both fills.
            p.Graphics.DrawString(box.Text, box.Font, new SolidBrush(TextLight), textRect);
        }


    }
}
