// Starts the stand-in service, signs alice and bob in through the captcha login, and sends one
// encrypted text from alice to bob.
using System;
using System.Threading.Tasks;
using JaldaNix;
using ZaldaDorService;

class Program
{
    static async Task<JWT> SignIn(StandInService service, string email, string code)
    {
        var user = new JWT("example-app", service.Url);
        Console.WriteLine(email + " signs in: " + ((await user.FetchJWTToken(code, email, "password")).StartsWith("eyJ") ? "session token received" : "refused"));
        Console.WriteLine(email + " session: " + await user.VerifySessionCredentials(email, "password"));
        // The stand-in's captcha shows its answer, in front of the hint.
        string captcha = user.FetchNewCaptcha();
        Console.WriteLine(email + " solves the captcha " + captcha + ": " + await user.VerifyLoginOnline2(captcha.Split('|')[0]));
        return user;
    }

    static async Task Main()
    {
        using var service = new StandInService();
        Environment.SetEnvironmentVariable("ZALDADOR_SERVICE_URL", service.Url);
        service.AddUser("alice@example.com", "111111");
        service.AddUser("bob@example.com", "222222");

        JWT alice = await SignIn(service, "alice@example.com", "111111");
        JWT bob = await SignIn(service, "bob@example.com", "222222");

        string encrypted = alice.EncryptTextMessageToDestination("Hello Bob, this is Alice.", "bob@example.com");
        Console.WriteLine("alice sends: " + encrypted.Substring(0, 60) + "...");
        Console.WriteLine("bob reads: " + bob.DecryptTextMessage(encrypted));
    }
}
