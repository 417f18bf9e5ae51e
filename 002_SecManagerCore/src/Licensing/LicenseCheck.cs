namespace SecManager.Core.Licensing;

/// <summary>Resultado de uma validação de código de licença.</summary>
public sealed record LicenseCheck(bool Valid, Edition Edition);
