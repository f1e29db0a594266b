/*
 * A SOAP client for the SMS gateway in which each call sends one Sms object as a wrapped
 * document/literal request, carrying AuthHeaderValue as a SOAP header, and returns the first
 * result cast to string. The header is taken from AuthHeaderValue at the moment of each call, so
 * it is set before calling templateSMS or broadcast, and a later change applies to the next call.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace torreRio.SMSService
{
    /// <summary>
    /// SOAP client proxy of the SMS gateway, in the form the wsdl tool writes it, with only the
    /// operations SendDirectSMS calls. Url is set from SMS_Config.SMSSender.
    /// </summary>
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "ElbaridServiceSoap", Namespace = "http://tempuri.org/")]
    public class ElbaridService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Both SoapHeader attributes name this public field, and the framework finds it by that
        /// name, so renaming it breaks the header binding.
        /// </summary>
        public AuthHeader AuthHeaderValue;

        [SoapHeader("AuthHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/templateSMS", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string templateSMS(Sms sms)
        {
            // Invoke takes the operation name and the arguments in order; results[0] holds the
            // operation's return value, cast to string here.
            object[] results = Invoke("templateSMS", new object[] { sms });
            return (string)results[0];
        }

        [SoapHeader("AuthHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/broadcast", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string broadcast(Sms sms)
        {
            object[] results = Invoke("broadcast", new object[] { sms });
            return (string)results[0];
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    [XmlRoot(Namespace = "http://tempuri.org/", IsNullable = false)]
    public class AuthHeader : SoapHeader
    {
        /// <summary>
        /// These are serialized as the elements of the AuthHeader SOAP header in the tempuri.org
        /// namespace.
        /// </summary>
        public string username;
        public string password;
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class Sms
    {
        /// <summary>
        /// Every field is a string, so values such as priority, notify or sms_type_id are sent as
        /// text exactly as set.
        /// </summary>
        public string phoneNumber;
        public string message;
        public string unicodeMessage;
        public string sms_type_id;
        public string priority;
        public string notify;
        public string senderId;
        public string vbApp;
        public string vbIdTime;
    }
}
