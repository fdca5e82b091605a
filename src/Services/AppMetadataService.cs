namespace VellaVan.App.Services;

public static class AppMetadataService
{
}
