namespace VellaVan.App.Services;

public sealed class ConfigService
{
}
