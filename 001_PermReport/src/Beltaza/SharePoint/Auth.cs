/*
 * Declares an internal Auth class with only an empty public constructor, so it holds no state and
 * does nothing.
 */
using Microsoft.SharePoint.Client;
using System.Security;
using Microsoft.IdentityModel.Protocols.WSTrust;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Security;

namespace Beltaza.SharePoint
{
    internal class Auth
    {
        public Auth()
        {
        }
    }
}
