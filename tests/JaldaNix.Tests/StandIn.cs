using System;
using System.Threading.Tasks;
using JaldaNix;
using Xunit;
using ZaldaDorService;

namespace JaldaNix.Tests
{
    /// <summary>
    /// One stand-in service for the whole test run, since ZALDADOR_SERVICE_URL is process-wide.
    /// </summary>
    internal static class StandIn
    {
        internal static readonly StandInService Service = Start();

        static StandInService Start()
        {
            var service = new StandInService();
            Environment.SetEnvironmentVariable("ZALDADOR_SERVICE_URL", service.Url);
            return service;
        }

        internal static string NewUser(string name)
        {
            string code = Guid.NewGuid().ToString("N").Substring(0, 10);
            Service.AddUser(name + "-" + code + "@example.com", code);
            return name + "-" + code + "@example.com";
        }

        internal static string CodeOf(string email) => email.Split('-', '@')[1];

        internal static async Task<JWT> SignIn(string email)
        {
            var client = new JWT("app-1", Service.Url);
            Assert.StartsWith("eyJ", await client.FetchJWTToken(CodeOf(email) + ":qr", email, "password"));
            return client;
        }

        /// <summary>
        /// Signed in and online: the token server's captcha solved, so the user has a masked id.
        /// </summary>
        internal static async Task<JWT> Online(string email)
        {
            JWT client = await SignIn(email);
            Assert.Equal("Solve Captcha", await client.VerifySessionCredentials(email, "password"));
            Assert.Equal("Ok", await client.VerifyLoginOnline2(client.FetchNewCaptcha().Split('|')[0]));
            return client;
        }
    }
}
