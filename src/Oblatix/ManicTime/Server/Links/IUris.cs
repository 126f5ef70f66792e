namespace Oblatix.ManicTime.Server.Links;

/// <summary>The absolute URLs of the API, on the host of the current request.</summary>
public interface IUris
{
    string Token();
}
