// Stand-in for the Windows Identity Foundation WS-Trust types (Microsoft.IdentityModel.Protocols.WSTrust)
// that PermReport calls: the Feb 2005 Issue contract and a request serializer. Own code, not the real library.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    [ServiceContract(Namespace = WSTrustFeb2005RequestSerializer.TrustNs)]
    public interface IWSTrustFeb2005Contract
    {
        [OperationContract(AsyncPattern = true, Action = WSTrustFeb2005RequestSerializer.TrustNs + "/RST/Issue", ReplyAction = WSTrustFeb2005RequestSerializer.TrustNs + "/RSTR/Issue")]
        IAsyncResult BeginIssue(Message request, AsyncCallback callback, object state);

        Message EndIssue(IAsyncResult asyncResult);
    }

    public class RequestSecurityToken
    {
        public string RequestType { get; set; }
        public EndpointAddress AppliesTo { get; set; }
        public string KeyType { get; set; }
    }

    public class WSTrustSerializationContext
    {
    }

    public abstract class WSTrustRequestSerializer
    {
        public abstract void WriteXml(RequestSecurityToken requestSecurityToken, XmlWriter writer, WSTrustSerializationContext context);
    }

    /// <summary>Writes a RequestSecurityToken in the WS-Trust Feb 2005 namespace.</summary>
    public class WSTrustFeb2005RequestSerializer : WSTrustRequestSerializer
    {
        internal const string TrustNs = "http://schemas.xmlsoap.org/ws/2005/02/trust";

        /// <summary>
        /// The context is ignored here, and only AppliesTo, KeyType and RequestType are written.
        /// The Windows Identity Foundation serializer writes every element set on the
        /// RequestSecurityToken.
        /// </summary>
        public override void WriteXml(RequestSecurityToken rst, XmlWriter writer, WSTrustSerializationContext context)
        {
            writer.WriteStartElement("t", "RequestSecurityToken", TrustNs);
            if (rst.AppliesTo != null)
            {
                writer.WriteStartElement("wsp", "AppliesTo", "http://schemas.xmlsoap.org/ws/2004/09/policy");
                writer.WriteStartElement("a", "EndpointReference", "http://www.w3.org/2005/08/addressing");
                writer.WriteElementString("a", "Address", "http://www.w3.org/2005/08/addressing", rst.AppliesTo.Uri.AbsoluteUri);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            if (rst.KeyType != null) writer.WriteElementString("t", "KeyType", TrustNs, rst.KeyType);
            writer.WriteElementString("t", "RequestType", TrustNs, rst.RequestType);
            writer.WriteEndElement();
        }
    }
}
