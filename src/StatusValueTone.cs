namespace TorroRel;

/// <summary>The colour family of a status value: green when connected, yellow while connecting, red otherwise.</summary>
internal enum StatusValueTone
{
    Green,
    Yellow,
    Red,
}
