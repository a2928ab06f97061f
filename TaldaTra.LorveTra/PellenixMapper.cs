/*
 * Converts between the wire DTOs of this project and the Logic.Models types through one AutoMapper
 * configuration, built once in the static initializer the first time the class is used. Callers
 * name the source and destination types when calling Map. A pair with no map registered below
 * fails at run time, not at compile time. Most pairs match members by name, and some are
 * registered in both directions so models can be sent back out in DTO form.
 */
using AutoMapper;
using TaldaTra.Logic.Models;
using TaldaTra.LorveTra.Responses;

namespace TaldaTra.LorveTra;

public static class PellenixMapper
{
    /// <summary>
    /// Adding a new conversion means registering its pair here, because both Map helpers only
    /// forward to this instance.
    /// </summary>
    private static readonly IMapper Mapper = new MapperConfiguration(x =>
    {
        x.CreateMap<LoginResponseDto, PellenixTokens>();
        x.CreateMap<HardwareDto, PellenixHardwareType>();
        x.CreateMap<LocationDto, PellenixLocation>();
        x.CreateMap<PellenixLocation, LocationDto>();
        x.CreateMap<TaldaTra.LorveTra.Responses.LocationDto, PellenixLocation>();
        x.CreateMap<DeviceDto, PellenixDevice>();
        x.CreateMap<PellenixDevice, DeviceDto>();
        x.CreateMap<DevicesAttachedDto, PellenixDevice>();
        x.CreateMap<Requests.AssociateRequestDto, PellenixAssociateResult>();
        x.CreateMap<TaldaTra.LorveTra.Responses.DeviceQueueDto, DeviceQueue>();
        x.CreateMap<ConfigDto, Logic.Models.PellenixConfig>();
        x.CreateMap<Logic.Models.PellenixConfig, ConfigDto>();
        // Entities is filled from the source's Entity member because the names differ and matching
        // by name would not link them. The element types of such collections also need a map
        // registered in this configuration.
        x.CreateMap<ProfileResponseDto, PellenixProfile>()
            .ForMember(dest => dest.Organization,
                opt => opt.MapFrom(src => src.Organization))
            .ForMember(dest => dest.Entities,
                opt => opt.MapFrom(src => src.Entity));
        x.CreateMap<OrganizationDto, PellenixOrganization>();
        x.CreateMap<EntityDto, PellenixEntity>();
        x.CreateMap<InternalIdDto, PellenixInternalId>();
        x.CreateMap<PellenixInternalId, InternalIdDto>();
        x.CreateMap<EntityDetailsResponseDto, PellenixStore>()
            .ForMember(dest => dest.InternalIds,
                opt => opt.MapFrom(src => src.InternalIds));
    }).CreateMapper();
    
    public static TDestination Map<TSource, TDestination>(TSource sourceObject)
    {
        return Mapper.Map<TSource, TDestination>(sourceObject);
    }
    
    /// <summary>
    /// Maps an array to a list one element at a time, using the TSource to TDestination map. For
    /// example, three DeviceDto entries yield a List of three PellenixDevice.
    /// </summary>
    public static List<TDestination> Map<TSource, TDestination>(TSource[] sourceObjects)
    {
        return Mapper.Map<TSource[], List<TDestination>>(sourceObjects);
    }
}
