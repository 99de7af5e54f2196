using BRIMEVEL.IDRF;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    public class SaveAndLoadTests
    {
        [Fact]
        public void EveryKindOfElementLoadsBackWithItsLocationAndText()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            TDocument doc = idrf.Document;
            idrf.State.IsPreprocessed = true;
            doc.GetParagraph(0).Words[0].ElementFlags.IsRTL = true;
            doc.GetParagraph(0).Words[0].CharSpacing = 1.5f;

            TIDRF loaded = TestDocuments.SaveAndLoad(idrf);

            Assert.NotNull(loaded);
            TDocument back = loaded.Document;
            Assert.Equal(2, back.PagesCount);
            foreach (System.Type type in new[] { typeof(TImage), typeof(TTable), typeof(TKeyword), typeof(TAnchor),
                typeof(TTextBox), typeof(TGraph), typeof(TMetaTag) })
            {
                IDocumentElement saved = doc.GetElement(type, 0);
                IDocumentElement found = back.GetIDocumentElement(type, saved.Name);
                Assert.True(found != null, type.Name + " " + saved.Name);
                Assert.Equal(saved.Location, found.Location);
            }
            Assert.Equal("Total", back.GetKeyword(doc.GetKeyword(0).Name).ToString());
            Assert.Equal("120.00", back.GetKeyword(doc.GetKeyword(0).Name).ValueString);
            for (int i = 0; i < 4; i++)
            {
                TParagraph paragraph = doc.GetParagraph(i);
                TParagraph found = back.GetParagraph(paragraph.Name);
                Assert.Equal(paragraph.ToStringWithSpaces(), found.ToStringWithSpaces());
                Assert.Equal(paragraph.Location, found.Location);
            }
            Assert.True(loaded.State.IsPreprocessed);
            TWord word = back.GetParagraph(doc.GetParagraph(0).Name).Words[0];
            Assert.True(word.ElementFlags.IsRTL);
            Assert.Equal(1.5f, word.CharSpacing);
        }
    }
}
