using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.SharePoint.Client;
using PermReport.test;

namespace PermReport
{
    /// <summary>
    /// WCF client for the WS-Trust Feb 2005 issue contract. Each call goes straight to the channel,
    /// so faults from the service surface from EndIssue.
    /// </summary>
    public class WSTrustFeb2005ContractClient : System.ServiceModel.ClientBase<IWSTrustFeb2005Contract>, IWSTrustFeb2005Contract
    {
        public WSTrustFeb2005ContractClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress): base(binding, remoteAddress)
        {
        	Program.DebugLog("WSTrustFeb2005ContractClient(\"" + binding + "\",\"" + remoteAddress + "\"): start - end");
        }

        public System.IAsyncResult BeginIssue(System.ServiceModel.Channels.Message request, System.AsyncCallback callback, object state) 
        {
            return base.Channel.BeginIssue(request, callback, state);
        }

        public System.ServiceModel.Channels.Message EndIssue(System.IAsyncResult asyncResult) 
        {
            return base.Channel.EndIssue(asyncResult);
        }
    }

    /// <summary>
    /// Writes a RequestSecurityToken as the SOAP body. base(false) marks the body as unbuffered, so
    /// it is produced when the message is written.
    /// </summary>
    internal class RequestBodyWriter : System.ServiceModel.Channels.BodyWriter
    {
        Microsoft.IdentityModel.Protocols.WSTrust.WSTrustRequestSerializer _serializer = null;
        Microsoft.IdentityModel.Protocols.WSTrust.RequestSecurityToken _rst = null;

        public RequestBodyWriter(Microsoft.IdentityModel.Protocols.WSTrust.WSTrustRequestSerializer serializer, Microsoft.IdentityModel.Protocols.WSTrust.RequestSecurityToken rst)
            : base(false)
        {
            // Only the serializer is checked; a null token is handed to WriteXml as is.
            if (serializer == null)
            {
                throw new ArgumentNullException("serializer");
            }
            _serializer = serializer;
            _rst = rst;
        }

        protected override void OnWriteBodyContents(System.Xml.XmlDictionaryWriter writer)
        {
            _serializer.WriteXml(_rst, writer, new Microsoft.IdentityModel.Protocols.WSTrust.WSTrustSerializationContext());
        }
    }

    /// <summary>
    /// Parses command-line switches into a StringDictionary, whose keys are case-insensitive, so
    /// "-Url" and "-url" are the same switch.
    /// </summary>
    public class Arguments
    {
        StringDictionary Parameters;

        public Arguments(string[] Args)
        {
            Parameters = new StringDictionary();
            // = and : split only a text that starts with a switch, so a value such as a URL stays whole.
            Regex Spliter = new Regex(@"^-{1,2}|^/|(?<=^(?:-{1,2}|/)[^=:]*)[=:]",
                RegexOptions.IgnoreCase|RegexOptions.Compiled);

            // Strips at most one quote character, ' or ", from each end of a value.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string Parameter = null;
            string[] Parts;

            // Valid parameters forms:
            // {-,/,--}param{ ,=,:}((",')value(",'))
            // Examples: 
            // -param1 value1 --param2 /param3:"Test-:-work" 
            //   /param4=happy -param5 '--=nice=--'
            foreach(string Txt in Args)
            {
                // Look for new parameters (-,/ or --) and a
                // possible enclosed value (=,:)
                Parts = Spliter.Split(Txt,3);

                // One part is a bare value, two parts a switch with no inline value, three parts a
                // switch with an inline value.
                switch(Parts.Length)
                {
                    // Found a value (for the last parameter 
                    // found (space separator))
                    case 1:
                        if (Parameter != null)
                        {
                            // The first occurrence of a switch wins; later repeats are dropped.
                            if(!Parameters.ContainsKey(Parameter))
                            {
                                Parts[0] = 
                                    Remover.Replace(Parts[0], "$1");

                                Parameters.Add(Parameter, Parts[0]);
                            }
                            Parameter=null;
                        }
                        // else Error: no parameter waiting for a value (skipped)
                        break;

                    // Found just a parameter
                    case 2:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (Parameter != null)
                        {
                            if(!Parameters.ContainsKey(Parameter)) 
                                Parameters.Add(Parameter, "true");
                        }
                        Parameter=Parts[1];
                        break;
                 
                    // Parameter with enclosed value
                    case 3:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (Parameter != null)
                        {
                            if(!Parameters.ContainsKey(Parameter)) 
                                Parameters.Add(Parameter, "true");
                        }

                        Parameter = Parts[1];

                        // Remove possible enclosing characters (",')
                        if(!Parameters.ContainsKey(Parameter))
                        {
                            // Password values skip quote stripping, so any quote characters at
                            // their ends are kept as part of the value.
                            if (Parameter.ToLower() != "password")
                                Parts[2] = Remover.Replace(Parts[2], "$1");
                            Parameters.Add(Parameter, Parts[2]);
                        }

                        Parameter=null;
                        break; 
                }
            }
            // In case a parameter is still waiting
            if(Parameter != null)
            {
                // A switch left waiting at the end with no value is stored as "true".
                if(!Parameters.ContainsKey(Parameter)) 
                    Parameters.Add(Parameter, "true");
            }
        }

        // Retrieve a parameter value if it exists 
        // (overriding C# indexer property)
        public string this [string Param]
        {
            get
            {
                // Null when the switch was not given.
                return(Parameters[Param]);
            }
        }
    }
}
