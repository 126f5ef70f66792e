namespace Oblatix.ManicTime.Server;

/// <summary>The operation can't be done on what it was asked for.</summary>
public class OperationValidationException(string message) : Exception(message);
