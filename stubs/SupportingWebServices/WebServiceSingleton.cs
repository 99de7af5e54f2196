// STAND-IN: replaces SupportingWebServices.WebServiceSingleton, the client of the outside
// supporting web services, which can't be had. Only the utility service that TFRP asks for
// file-type and workflow names is offered (see UtilityWS/UtilityService.cs); nothing goes over
// the network.
namespace SupportingWebServices
{
    /// <summary>
    /// The one entry point to the supporting web services.
    /// </summary>
    public class WebServiceSingleton
    {
        private static readonly WebServiceSingleton s_instance = new WebServiceSingleton();

        private readonly UtilityWS.UtilityService m_utilityService = new UtilityWS.UtilityService();

        private WebServiceSingleton()
        {
        }

        /// <summary>
        /// The single instance.
        /// </summary>
        public static WebServiceSingleton WebService { get { return s_instance; } }

        /// <summary>
        /// The utility service: names of system objects by id.
        /// </summary>
        public UtilityWS.UtilityService UtilityService { get { return m_utilityService; } }
    }
}
