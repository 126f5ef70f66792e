using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The settings that trackers are deployed with; "_override" tells whether they may change them.</summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    public string? _override { get; set; }
}

/// <summary>The server the trackers report to.</summary>
public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Password { get; set; }
}

/// <summary>The deployment content, under "deployment.content".</summary>
public static class DeploymentContentExtensions
{
    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) => settings.Get<DeploymentFileDto>("deployment.content");

    /// <summary>Missing content throws: NotFoundException (404) when asked, otherwise InvalidOperationException.</summary>
    public static void AssertExists(this DeploymentFileDto? content, bool notFound = false)
    {
        if (content == null)
            throw notFound ? new NotFoundException("No deployment content is set.") : new InvalidOperationException("No deployment content is set.");
    }
}
