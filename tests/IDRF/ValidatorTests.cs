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

        [Fact]
        public void AnXmlThatFitsItsSchemaValidates()
        {
            Validator validator = new Validator();
            validator.LoadXSD(Encoding.UTF8.GetBytes(Xsd));
            validator.LoadXML(Encoding.UTF8.GetBytes("<page xmlns=\"urn:idrf\" index=\"1\"><word>Total</word></page>"));

            Assert.True(validator.ValidateXML(), string.Join("|", validator.Results));
            Assert.Equal(0, validator.TotalCount);
        }
    }
}
