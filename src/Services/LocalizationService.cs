namespace VellaVan.App.Services;

public sealed class LocalizationService
{
}
