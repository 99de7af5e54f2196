using System;
using System.ComponentModel;
using BRIMEVEL.TranslationManager;
using System.Drawing;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Class used to find if a keyword should be searched in a color, or in all colors, or any color
    /// </summary>
    [Category("Translatable")]
    public class CustomColor
    {
        /// <summary>
        /// Constructs an "Any Color" CustomColor object
        /// </summary>
        public CustomColor()
        {
            // Only the parameterless constructor registers the translation texts.
            InitialiseTranslations();
            m_colorName = AnyColor;
        }

        /// <summary>
        /// Constructs a CustomColor specifying the color object
        /// </summary>
        /// <param name="color">Color used for the keyword or block search</param>
        public CustomColor(Nullable<Color> color)
        {
            if (!color.HasValue)
                m_colorName = AnyColor;
            else
            {
                // Known colours keep their name; other colours are turned into "#" plus their ARGB
                // hex so that the text can be parsed again.
                if (color.Value.IsKnownColor)
                    ColorName = color.Value.Name;
                else
                {
                    // Knot known color assumes it has RGB expression
                    Color c = this.ColorFromString("#" + color.Value.Name).Value;
                    ColorName = (c.IsKnownColor) ? c.Name : "#" + c.Name; // For unknown colors
                }
            }
        }

        /// <summary>
        /// Constructs a CustomColor specifying the name of the color. The valid colors that can be parsed are 
        /// 1) "All colors", 2) "Any color", 3) A known color, "Aqua" for. 3) Unknown colors, "#000000" for black
        /// validity of the parameter is not checked, if not valis, the previous color will be preserved, and it 
        /// could cause an error in future
        /// string GUID or string type casting
        /// </summary>
        /// <param name="name">String</param>
        public CustomColor(string name)
        {
            // Both the fixed text and the translated text select the special values, so
            // user-facing text round-trips.
            if (name == AnyColor  || (tm != null && name == tm.TextFromDictionary(GetType().FullName, "AnyColorText", AnyColor)))
                m_colorName = AnyColor;
            else if (name == AllColors || (tm != null && name == tm.TextFromDictionary(GetType().FullName, "AllColorsText", AllColors)))
                m_colorName = AllColors;
            else
            {
                // Any other text goes to ColorConverter, which throws on a name it cannot parse.
                Color c = this.ColorFromString(name).Value;
                ColorName = (c.IsKnownColor) ? c.Name : "#" + c.Name; // For unknown colors
            }
        }

        /// <summary>
        /// Gets or sets the color name as a string
        /// </summary>
        public string ColorName
        {
            get 
            {
                // The stored value is always the fixed text; only the getter hands out the
                // translated form.
                if (m_colorName == AnyColor && tm != null)
                { 
                    return tm.TextFromDictionary(GetType().FullName, "AnyColorText", AnyColor);
                }
                else if (m_colorName == AllColors && tm != null)
                { 
                    return tm.TextFromDictionary(GetType().FullName, "AllColorsText", AllColors);
                }
                else
                    return m_colorName;
            }
            set 
            {
                // The setter maps translated text back to the fixed text, keeping m_colorName
                // independent of the language.
                if (tm != null && value == tm.TextFromDictionary(GetType().FullName, "AnyColorText", AnyColor))
                    m_colorName = AnyColor;
                else if (tm != null && value == tm.TextFromDictionary(GetType().FullName, "AllColorsText", AllColors))
                    m_colorName = AllColors;
                else
                    m_colorName = value;
            }
        }

        /// <summary>
        /// Gets the Color object
        /// </summary>
        public Nullable<Color> Color
        {
            get
            {
                // "Any color" and "All colors" both give null, so callers need IsAnyColor or
                // IsAllColor to tell them apart.
                return ColorFromString(m_colorName);
            }
        }

        /// <summary>
        /// Prints unique information members
        /// </summary>
        public override string ToString()
        {
            return ColorName;
        }

        /// <summary>
        /// Creates and returns a Color object from a string containing either a known color name or #AARRGGBB format where
        /// AA is the Alpha, RR the red, GG green and BB blue
        /// </summary>
        /// <param name="colorName">Simple string specifying the color like "Aqua", "Green", etc or by RGB exp </param>
        /// <returns>An object containg color </returns>
        private Nullable<Color> ColorFromString(string colorName)
        {
            if (colorName == AnyColor ||
                (tm != null && colorName == tm.TextFromDictionary(GetType().FullName, "AnyColorText", AnyColor)))
                return null;
            else if (colorName == AllColors ||
                (tm != null && colorName == tm.TextFromDictionary(GetType().FullName, "AllColorsText", AllColors)))
                return null;
            else
                return new Nullable<Color>((Color)new ColorConverter().ConvertFromString(colorName));
        }

        /// <summary>
        /// Returns wether the color is any color or not
        /// </summary>
        /// <returns>true if the name of the color is "Any color"</returns>
        public bool IsAnyColor()
        {
            // Compares the stored fixed text, so the answer does not depend on translation.
            return m_colorName == AnyColor;
        }

        /// <summary>
        /// Returns wether the color is all colors or not
        /// </summary>
        /// <returns>true if the name of the color is "All colors"</returns>
        public bool IsAllColor()
        {
            return m_colorName == AllColors;
        }

        /// <summary>
        /// No really an array convertion but could be changed in future
        /// </summary>
        public string ToArray()
        {
            // Returns the fixed text, not the translated one, so the stored form does not depend
            // on the language.
            return m_colorName;
        }
        /// <summary>
        ///  "Any Color"
        /// </summary>
        public static readonly string AnyColor = "Any color";
        public static readonly string AllColors = "All colors";

        // Private members

        private string m_colorName;

        /// <summary>
        /// Each instance fetches the translation manager; where tm is null, only the fixed English
        /// texts are matched.
        /// </summary>
        private TmBaseData tm = TmBaseData.Instance();
        private TmDicComponent tmDicComponentCustomColor = new TmDicComponent();
        private void InitialiseTranslations()
        {
            // for tranaslation
            this.tmDicComponentCustomColor.MultiLangTexts = new string[] {
				"AnyColorText=Any color",
                "AllColorsText=All colors"
                };
        }

    }

}
