namespace SecGateConnector.dratalinApi
{
    using System.Collections.Generic;

    /// <summary>
    /// Handshake login data. The single constructor covers password, SSO and anonymous-guest
    /// logins, and fields that do not apply are passed as null or false.
    /// </summary>
    public class HandshakeRequestPayload
    {
        /// <summary>
        /// Gets or sets the username field.
        /// </summary>
        /// <value>
        /// The username.
        /// </value>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the ssoUserSid.
        /// </summary>
        public string SsoUserSid { get; set; }

        /// <summary>
        /// Gets or sets the push notifications queue name.
        /// </summary>
        /// <value>
        /// The push notifications queue name.
        /// </value>
        public string PushNotificationsQueueName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this user is an anonymous guest (from the anonymous connector).
        /// </summary>
        /// <value>
        ///   <c>true</c> if this user is anonymous guest; otherwise, <c>false</c>.
        /// </value>
        public bool IsGuestAnonymousUser { get; set; }

        /// <summary>
        /// If the user is a guest Anonymous user (using the anonymous uploader connector), this should contains his provided contact person name.
        /// </summary>
        /// <value>
        /// The guest contact person.
        /// </value>
        public string GuestContactPerson { get; set; }

        public string Hostname { get; set; }

        /// <summary>
        /// The caller's list is stored by reference, not copied, and null is accepted.
        /// </summary>
        public List<string> IpAddresses { get; set; }

        /// <summary>
        /// Constructor for login via username and password.
        /// </summary>
        /// <param name="username">The username for logging in.</param>
        /// <param name="password">The password for logging in.</param>
        /// <param name="pushNotificationsQueueName"> The name of the Pushed messages response queue that the CFD Server component should push server push notification messages to.</param>
        /// <param name="isGuestAnonymousUser">Indicates whether this user is an anonymous guest (from the anonymous connector).</param>
        /// <param name="guestContactPerson">If the user is a guest Anonymous user (using the anonymous uploader connector), this should contains his provided contact person name.</param>
        /// <param name="ipAddresses">*For the Anonymous connector, this should contain all validly assigned IPv4 and IPv6 addresses that are assigned on the client workstation.</param>
        /// <param name="hostname">*The hostname sent in the Username, Password and anomymous connector Handshake requests should be the computer name of the client PC using the connector (this should be provided in all the requests from the anonymous connector, regardless whether the PC is in the domain).</param>
        public HandshakeRequestPayload(
            string username,
            string password,
            string pushNotificationsQueueName,
            bool isGuestAnonymousUser,
            string guestContactPerson,
            string ssoUserSid,
            string hostname,
            List<string> ipAddresses)
        {
            // The signature order (… guestContactPerson, ssoUserSid, hostname, ipAddresses)
            // differs from the assignment order. Several string parameters sit next to each other,
            // so a misplaced argument still compiles.
            Username = username;
            Password = password;
            PushNotificationsQueueName = pushNotificationsQueueName;
            IsGuestAnonymousUser = isGuestAnonymousUser;
            GuestContactPerson = guestContactPerson;
            Hostname = hostname;
            IpAddresses = ipAddresses;
            SsoUserSid = ssoUserSid;
        }
    }
}
