/*
 * Composite editor that holds either text in a multi-line text box or an image in an ImagePicker,
 * and shows whichever one matches the current value. Each of the six limit properties recomputes
 * the picker's required width, height and maximum content size when it is set. A dimension comes
 * from a source string, passed through an optional regular expression whose first capture group
 * holds the number. The size limit is a fixed count plus width times height times a multiple.
 */
using System;
using System.Drawing.Imaging;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using Evdevo.BrisaRa;

namespace Evdevo.BrisaRa
{
    public class ResourceEditControl : CompositeControl
    {
        TextBox                         textBox;
        ImagePicker                     imagePicker;

        string imageWidthSourceString;
        public string ImageWidthSourceString 
        { 
            get
            {
                return imageWidthSourceString;
            }
            set
            {
                imageWidthSourceString = value;
                // Every limit setter recalculates at once, so the limits are right whatever order
                // the properties are set in.
                RecalculateImageLimits();
            }
        }

        string imageHeightSourceString;
        public string ImageHeightSourceString 
        { 
            get
            {
                return imageHeightSourceString;
            }
            set
            {
                imageHeightSourceString = value;
                RecalculateImageLimits();
            }
        }

        string imageWidthExpression;
        public string ImageWidthExpression 
        { 
            get
            {
                return imageWidthExpression;
            }
            set
            {
                imageWidthExpression = value;
                RecalculateImageLimits();
            }
        }

        string imageHeightExpression;
        public string ImageHeightExpression 
        { 
            get
            {
                return imageHeightExpression;
            }
            set
            {
                imageHeightExpression = value;
                RecalculateImageLimits();
            }
        }

        int imageMaxContentSizeFixedCount;
        public int ImageMaxContentSizeFixedCount
        {
            get
            {
                return imageMaxContentSizeFixedCount;
            }
            set
            {
                imageMaxContentSizeFixedCount = value;
                RecalculateImageLimits();
            }
        }

        double imageMaxContentSizeWidthHeightMultiple;
        public double ImageMaxContentSizeWidthHeightMultiple 
        { 
            get
            {
                return imageMaxContentSizeWidthHeightMultiple;
            }
            set
            {
                imageMaxContentSizeWidthHeightMultiple = value;
                RecalculateImageLimits();
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // The text box starts multi-line; the TextBoxMode property can change that.
            Controls.Add(textBox = new TextBox { TextMode = TextBoxMode.MultiLine });
            Controls.Add(imagePicker = new ImagePicker());
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // textBox.Visible is assigned first and the picker gets its opposite. The getter below
            // returns a string unless the picker holds image data, so the picker shows only when
            // an image is set.
            imagePicker.Visible = !(textBox.Visible = Value is string);
        }

        protected void RecalculateImageLimits()
        {
            // Setters can run before child controls exist, for example while markup is applied, so
            // the children are created first.
            EnsureChildControls();

            imagePicker.RequiredImageWidth = GetIntValue(ImageWidthSourceString, ImageWidthExpression);
            imagePicker.RequiredImageHeight = GetIntValue(ImageHeightSourceString, ImageHeightExpression);

            // Example: fixed count 1000, width 100, height 50 and multiple 0.5 give 1000 +
            // (int)(5000 * 0.5) = 3500. With no source strings both dimensions are 0 and the limit
            // is just the fixed count.
            imagePicker.MaxContentSize = ImageMaxContentSizeFixedCount + 
                (int)(imagePicker.RequiredImageWidth * imagePicker.RequiredImageHeight * ImageMaxContentSizeWidthHeightMultiple);
        }
        
        public object Value
        {
            get
            {
                EnsureChildControls();

                // Image data wins over text when both are present.
                if(imagePicker.ImageData != null)
                {
                    return imagePicker.ImageData;
                }

                // The text is trimmed, and an empty box yields an empty string, which still counts
                // as a text value.
                return textBox.Text.Trim();
            }
            set
            {
                EnsureChildControls();

                // Both parts are cleared first. A null value, or one that is neither a string nor
                // a byte array, leaves the control empty, and it then reads back as an empty
                // string.
                textBox.Text = null;
                imagePicker.ImageData = null;

                if(value is string)
                {
                    textBox.Text = ((string)value).Trim();
                }
                else if(value is byte[])
                {
                    imagePicker.ImageData = (byte[])value;
                }
            }
        }

        public TextBoxMode TextBoxMode
        {
            get
            {
                EnsureChildControls();

                return textBox.TextMode;
            }
            set
            {
                EnsureChildControls();

                textBox.TextMode = value;
            }
        }

        public string ImageContentType
        {
            get
            {
                EnsureChildControls();

                return imagePicker.ContentType;
            }
            set
            {
                EnsureChildControls();

                imagePicker.ContentType = value;
            }
        }

        int GetIntValue(string sourceString, string expression)
        {
            // A missing source string gives 0, whatever the expression.
            if(string.IsNullOrEmpty(sourceString))
            {
                return 0;
            }

            if(string.IsNullOrEmpty(expression))
            {
                // Without an expression the whole source string is parsed, e.g. "120" gives 120,
                // and the result is narrowed to int by the cast.
                return (int)sourceString.TryParseInt64();
            }

            // Example: source "width=64px" with expression "width=(\d+)" puts "64" in group 1,
            // which gives 64.
            var match = Regex.Match(sourceString, expression);

            // Groups.Count reflects the groups the pattern defines, so this rejects expressions
            // that have no capture group.
            if(match == null || match.Groups.Count < 2)
            {
                return 0;
            }

            return (int)match.Groups[1].Value.TryParseInt64();
        }
    }
}
