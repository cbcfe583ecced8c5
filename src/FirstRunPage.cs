namespace TorroRel;

/// <summary>The pages of the first-run guide, in the order they are reached.</summary>
internal enum FirstRunPage
{
    Privacy,
    Customize,
    Welcome
}
