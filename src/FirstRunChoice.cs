namespace TorroRel;

/// <summary>The button the first-run guide ended with: Log In or Sign Up.</summary>
internal enum FirstRunChoice
{
    SignIn,
    SignUp
}
