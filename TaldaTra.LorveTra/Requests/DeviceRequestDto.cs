/*
 * Holds the fields for a device request as init-only properties, so values are fixed once the
 * object is built, normally through Create.
 */
namespace TaldaTra.LorveTra.Requests;

[Serializable]
public class DeviceRequestDto
{
    public int? RestaurantId { get; init; }
    public string Name { get; init; }
    public string Ip { get; init; }
    public string Machine { get; init; }
    public int? Port { get; init; }
    public string TypeId { get; init; }

    /// <summary>
    /// Takes non-nullable restaurantId and port, so objects built here always have RestaurantId and
    /// Port set, while a bare initializer can leave them null.
    /// </summary>
    public static DeviceRequestDto Create(int restaurantId,
        string name,
        string ip,
        string machine,
        int port,
        string typeId)
    {
        DeviceRequestDto result = new DeviceRequestDto()
        {
            RestaurantId = restaurantId,
            Name = name,
            Ip = ip,
            Machine = machine,
            Port = port,
            TypeId = typeId,
        };

        return result;
    }
}
