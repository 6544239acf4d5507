/*
 * Mutable settings model holding an instance id and an after-update action string.
 */
namespace Web.Models;

public class ConnectionSettingsModelBase
{
    public Guid InstanceId { get; set; }

    public string AfterUpdateAction { get; set; }
}
