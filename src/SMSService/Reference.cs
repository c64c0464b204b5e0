/*
 * Both calls go through SoapHttpClientProtocol.Invoke, which sends the Sms argument as a wrapped
 * document-literal request in the tempuri.org namespace with AuthHeaderValue in the SOAP header,
 * and returns the reply's result as a string. Set Url and AuthHeaderValue before calling.
 */
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace elriDor.SMSService
{
    /// <summary>
    /// SOAP 1.1 client of the SMS service, in the form of a web reference proxy. Url is the
    /// service address from SMS_Config.SMSSender.
    /// </summary>
    [WebServiceBinding(Name = "ElbaridServiceSoap", Namespace = "http://tempuri.org/")]
    public class ElbaridService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The SoapHeader attributes name this property as text, so it cannot be renamed without
        /// changing them too.
        /// </summary>
        public AuthHeader AuthHeaderValue { get; set; }

        [SoapHeader("AuthHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/templateSMS", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string templateSMS(Sms sms)
        {
            // Invoke returns the reply's values in an array; element 0 is the operation's return
            // value.
            return (string)Invoke("templateSMS", new object[] { sms })[0];
        }

        [SoapHeader("AuthHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/broadcast", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string broadcast(Sms sms)
        {
            return (string)Invoke("broadcast", new object[] { sms })[0];
        }
    }

    /// <summary>
    /// Deriving from SoapHeader lets the proxy put it in the envelope header instead of the body.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    [XmlRoot(Namespace = "http://tempuri.org/", IsNullable = false)]
    public class AuthHeader : SoapHeader
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class Sms
    {
        /// <summary>
        /// Every field is text, priority and notify included, so callers pass numbers and flags as
        /// strings.
        /// </summary>
        public string sms_type_id { get; set; }
        public string unicodeMessage { get; set; }
        public string phoneNumber { get; set; }
        public string message { get; set; }
        public string priority { get; set; }
        public string notify { get; set; }
        public string senderId { get; set; }
        public string vbApp { get; set; }
        public string vbIdTime { get; set; }
    }
}
