using System;

namespace SelroZa.Auth
{
  // Stand-in for the sign-in service, which this build does not hold: the user counts as logged in
  // when the environment names one (USER_EMAIL, with USER_NAME for display)
  public class AuthProvider
  {
    public string UserEmail => Environment.GetEnvironmentVariable("USER_EMAIL");
    public string UserName => Environment.GetEnvironmentVariable("USER_NAME");

    public bool isUserLoggedIn()
    {
      return !string.IsNullOrEmpty(UserEmail);
    }
  }
}
