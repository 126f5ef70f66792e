/// <summary>The text form of a licence key: its bytes written over the key alphabet.</summary>
internal enum CryptoContext
{
    Base32,
}
