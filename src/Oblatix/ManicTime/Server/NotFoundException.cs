namespace Oblatix.ManicTime.Server;

/// <summary>What was asked for doesn't exist.</summary>
public class NotFoundException(string message) : Exception(message);
