using System;

namespace Resto.Front.Api.GlobalPayPlugin
{
    /// <summary>
    /// The auth code and the card's last four digits, stored as the payment's custom data
    /// </summary>
    [Serializable]
    public sealed class AuthData
    {
        public string authCode { get; set; }

        public string lastFour { get; set; }
    }
}
