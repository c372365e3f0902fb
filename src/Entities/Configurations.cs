/*
 * Holds the input validation patterns, a version string and the service base URL, read from
 * CLIENTDEALER_BASEURL or a built-in default when that variable is unset.
 */
using System;
using System.Text.RegularExpressions;

namespace ClientDealer.Entities {
    public class Configurations {
        /// <summary>
        /// Each pattern is anchored at both ends and uses *, so an empty string also matches.
        /// </summary>
        internal Regex OTPr = new Regex("^[0-9]*$");
        internal Regex NumericR = new Regex("^[0-9]*$");
        internal Regex UsernameR = new Regex("^[a-zA-Z0-9]*$");
        internal Regex PasswordR = new Regex("^[a-zA-Z0-9.,@!$()?_-]*$");
        internal readonly string versione = "1.3.2";
        internal readonly string baseURL = Environment.GetEnvironmentVariable("CLIENTDEALER_BASEURL") ?? "https://apigw.example/";
    }
}
