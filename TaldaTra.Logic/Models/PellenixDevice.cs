/*
 * Device record shaped for the remote API, built through two factories that differ only in Id.
 * CreateNewDevice leaves Id null, while CreateUpdateDevice fills it in. Both default restaurantId
 * to 1 and port to 0. Both leave CurrentFlag, IsPrimary, Type and DeviceRole null.
 */
namespace TaldaTra.Logic.Models;

public class PellenixDevice
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Ip { get; set; }
    public string? Machine { get; set; }
    public int? Port { get; set; }
    public string? TypeId { get; set; }

    public int? CurrentFlag { get; set; }
    public int? RestaurantId { get; set; }
    public bool? IsPrimary { get; set; }
    public string? Type { get; set; }
    public string? DeviceRole { get; set; }
    
    /// <summary>
    /// Any nullable field not passed in stays null, Id included.
    /// </summary>
    public static PellenixDevice CreateNewDevice(string name, string ip, string machine, string typeId, int restaurantId = 1, int port = 0)
    {
        return new PellenixDevice
        {
            RestaurantId = restaurantId, // Default restaurant ID
            Name = name,
            Ip = ip,
            Machine = machine,
            Port = port, // Default port value
            TypeId = typeId
        };
    }

    /// <summary>
    /// Takes the same arguments as CreateNewDevice plus the id of the device being addressed.
    /// </summary>
    public static PellenixDevice CreateUpdateDevice(string name, string id, string ip, string machine, string typeId, int restaurantId = 1, int port = 0)
    {
        return new PellenixDevice
        {
            RestaurantId = restaurantId, // Default restaurant ID
            Name = name,
            Id = id,
            Ip = ip,
            Machine = machine,
            Port = port, // Default port value
            TypeId = typeId,
        };
    }


}
