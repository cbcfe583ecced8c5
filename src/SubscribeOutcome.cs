namespace TorroRel;

/// <summary>How the in-app checkout ended: a paid plan, closed unpaid, or returned without one.</summary>
internal enum SubscribeOutcome { Succeeded, Cancelled, Failed }
