namespace Oblatix.ManicTime.Server.Security;

/// <summary>What the caller may do: the operations of its server roles.</summary>
public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
    /// <summary>No operation at all.</summary>
    public static readonly AuthorizationToken NotSet = new(new HashSet<Operation>());

    public IReadOnlySet<Operation> Operations { get; } = operations;

    public bool IsAuthorized(Operation operation) => Operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new AuthorizationException(operation);
    }
}

public enum Operation
{
    EditSettings,
    EditScreenshotsSettings,
    CreateSetup,
    ViewUsers,
    EditTimelines,
}
