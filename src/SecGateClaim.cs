/*
 * One claim as a type and a value, with an access modifier that defaults to null; all three are
 * fixed once constructed.
 */
namespace SecGateConnector.dratalinApi
{
    public class SecGateClaim
    {
        public SecGateClaim(string claimType, string claimValue, string accessModifier = null)
        {
            ClaimType = claimType;
            ClaimValue = claimValue;
            AccessModifier = accessModifier;
        }

        public string ClaimType { get; private set; }

        public string ClaimValue { get; private set; }

        public string AccessModifier { get; private set; }
    }
}
