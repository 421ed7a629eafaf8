/*
 * Checks whether a string looks like an email address by matching it against a regular expression,
 * and reports null or empty input as not an email.
 */
namespace JaldaNix
{
    public partial class JWT
    {
        public bool IsEmail(string email)
        {
            bool isProperEmail;
            if (!string.IsNullOrEmpty(email))
            {
                string MatchEmailPattern =
                     @"^([\w\.\-]+)@([\w\-.]+)((\.(\w){2,5})+)$";
                System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(MatchEmailPattern);
                isProperEmail =  re.IsMatch(email);
            }
            else
                isProperEmail = false;
            return isProperEmail;
        }


    }

}
