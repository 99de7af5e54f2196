using System;
using System.Drawing;
using BRIMEVEL.IDRF;
using BRIMEVEL.TranslationManager;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    /// <summary>
    /// Translated texts are process-wide, so the tests that set them run alone.
    /// </summary>
    [CollectionDefinition("Translated texts", DisableParallelization = true)]
    public class TranslatedTextsCollection
    {
    }

    [Collection("Translated texts")]
    public class ColourAndTextTests
    {
        [Fact]
        public void AColourIsNamedAnyAllOrItsValueAndComesBackFromItsArray()
        {
            CustomColor any = new CustomColor();
            CustomColor all = new CustomColor(CustomColor.AllColors);
            CustomColor aqua = new CustomColor("Aqua");
            CustomColor argb = new CustomColor(Color.FromArgb(16, 32, 48));

            Assert.True(any.IsAnyColor());
            Assert.Null(any.Color);
            Assert.True(new CustomColor((Color?)null).IsAnyColor());
            Assert.True(all.IsAllColor());
            Assert.False(all.IsAnyColor());
            Assert.Null(all.Color);
            Assert.Equal("Aqua", aqua.ColorName);
            Assert.Equal(Color.Aqua, aqua.Color.Value);
            Assert.Equal("Red", new CustomColor((Color?)Color.Red).ToString());
            Assert.Equal(Color.FromArgb(16, 32, 48).ToArgb(), argb.Color.Value.ToArgb());

            foreach (CustomColor colour in new[] { any, all, aqua, argb })
            {
                CustomColor back = new CustomColor(colour.ToArray());
                Assert.Equal(colour.ColorName, back.ColorName);
                Assert.Equal(colour.Color, back.Color);
            }
            Assert.ThrowsAny<Exception>(() => new CustomColor("No such colour"));
        }

        [Fact]
        public void TextsComeFromTheDictionaryAndColoursShowAndTakeTheirTranslation()
        {
            TmBaseData tm = TmBaseData.Instance();
            new TmDicComponent().MultiLangTexts = new[] { "ColourAndTextTestsSaved=Saved" };
            new TmDicComponent().MultiLangTexts = new[] { "ColourAndTextTestsSaved=Stored" };
            Assert.Equal("Saved", tm.TextFromDictionary("BRIMEVEL.Tests", "ColourAndTextTestsSaved", "Default"));
            Assert.Equal("Default", tm.TextFromDictionary("BRIMEVEL.Tests", "ColourAndTextTestsMissing", "Default"));

            tm.SetText("AnyColorText", "Jede Farbe");
            tm.SetText("AllColorsText", "Alle Farben");
            try
            {
                CustomColor any = new CustomColor();
                Assert.Equal("Jede Farbe", any.ColorName);
                Assert.Equal(CustomColor.AnyColor, any.ToArray());
                Assert.True(new CustomColor("Alle Farben").IsAllColor());
                Assert.Null(new CustomColor("Alle Farben").Color);

                CustomColor red = new CustomColor("Red");
                red.ColorName = "Jede Farbe";
                Assert.True(red.IsAnyColor());
                Assert.Equal(CustomColor.AnyColor, red.ToArray());
            }
            finally
            {
                tm.SetText("AnyColorText", CustomColor.AnyColor);
                tm.SetText("AllColorsText", CustomColor.AllColors);
            }
        }
    }
}
