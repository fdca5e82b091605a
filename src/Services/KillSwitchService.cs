namespace VellaVan.App.Services;

public sealed class KillSwitchService
{
}
