using System;
using System.IO;
using System.Text;
using BRIMEVEL.IDRF;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    public class ValidatorTests
    {
        const string Xsd = "<?xml version=\"1.0\"?><xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:idrf\" elementFormDefault=\"qualified\">" +
            "<xs:element name=\"page\"><xs:complexType><xs:sequence><xs:element name=\"word\" type=\"xs:string\" maxOccurs=\"unbounded\"/>" +
            "</xs:sequence><xs:attribute name=\"index\" type=\"xs:int\" use=\"required\"/></xs:complexType></xs:element></xs:schema>";

        const string Fitting = "<page xmlns=\"urn:idrf\" index=\"1\"><word>Total</word></page>";

        // An index that is no number and a child the schema does not name.
        const string NotFitting = "<page xmlns=\"urn:idrf\" index=\"one\"><line>Total</line></page>";

        [Fact]
        public void AnXmlThatFitsItsSchemaValidates()
        {
            Validator validator = new Validator();
            validator.LoadXSD(Encoding.UTF8.GetBytes(Xsd));
            validator.LoadXML(Encoding.UTF8.GetBytes(Fitting));

            Assert.True(validator.ValidateXML(), string.Join("|", validator.Results));
            Assert.Equal(0, validator.TotalCount);

            // The loaded schema serves the next XML too.
            validator.LoadXML(Encoding.UTF8.GetBytes(Fitting));
            Assert.True(validator.ValidateXML(), string.Join("|", validator.Results));
        }

        [Fact]
        public void FilesAndStreamsAreValidatedAndAnUnfittingXmlIsRefused()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ValidatorTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string xsdPath = Path.Combine(folder, "page.xsd");
                string xmlPath = Path.Combine(folder, "page.xml");
                File.WriteAllText(xsdPath, Xsd);
                File.WriteAllText(xmlPath, Fitting);

                Validator validator = new Validator();
                validator.LoadXSD(xsdPath);
                validator.LoadXML(xmlPath);
                Assert.True(validator.ValidateXML(), string.Join("|", validator.Results));

                validator.ResetObjectState();
                validator.LoadXSD(new MemoryStream(Encoding.UTF8.GetBytes(Xsd)));
                validator.LoadXML(new MemoryStream(Encoding.UTF8.GetBytes(NotFitting)));
                Assert.False(validator.ValidateXML());
                Assert.Equal(2, validator.ErrorCount);
                Assert.Equal(2, validator.Results.Count);
                Assert.StartsWith("Error: ", validator.Results[0]);

                File.WriteAllText(xmlPath, NotFitting);
                validator.ResetObjectState();
                Assert.Empty(validator.Results);
                validator.LoadXSD(xsdPath);
                validator.LoadXML(xmlPath);
                Assert.False(validator.ValidateXML());
                Assert.Equal(2, validator.TotalCount);

                // An element the schema does not know is only a warning, and a warning refuses too.
                validator.ResetObjectState();
                validator.LoadXSD(Encoding.UTF8.GetBytes(Xsd));
                validator.LoadXML(Encoding.UTF8.GetBytes("<note xmlns=\"urn:other\">Total</note>"));
                Assert.False(validator.ValidateXML());
                Assert.Equal(0, validator.ErrorCount);
                Assert.Equal(1, validator.WarningCount);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AMissingImageOrFileOrABrokenSchemaIsReported()
        {
            Validator validator = new Validator();
            Assert.Contains("XSD and XML", Assert.Throws<IDRFException>(() => validator.ValidateXML()).Message);
            validator.LoadXML(Encoding.UTF8.GetBytes(Fitting));
            Assert.Contains("XSD image", Assert.Throws<IDRFException>(() => validator.ValidateXML()).Message);
            validator.ResetObjectState();
            validator.LoadXSD(Encoding.UTF8.GetBytes(Xsd));
            Assert.Contains("XML image", Assert.Throws<IDRFException>(() => validator.ValidateXML()).Message);

            Assert.Throws<IDRFException>(() => validator.LoadXML(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml")));

            validator.ResetObjectState();
            // A schema that cannot be read is refused before any validation.
            validator.LoadXSD(Encoding.UTF8.GetBytes(Xsd.Replace("<xs:sequence>", "<xs:sequenc>")));
            validator.LoadXML(Encoding.UTF8.GetBytes(Fitting));
            Assert.Throws<IDRFException>(() => validator.ValidateXML());
        }
    }
}
