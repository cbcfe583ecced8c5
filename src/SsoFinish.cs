namespace TorroRel;

/// <summary>
/// How a provider sign-in ended. The portal exchange gives Paid, NeedsPayment, SignupReady,
/// AccountNotFound or Failed; SsoFlow hands Login Paid or Unpaid once the session is applied.
/// </summary>
internal enum SsoFinish { Paid, Unpaid, NeedsPayment, SignupReady, AccountNotFound, Cancelled, Failed }
