/*
 * Builds one AutoMapper configuration per process that converts between REST DTOs and client
 * models: telemetry goes out to DTOs, while server, installer, package and install-instruction
 * data comes in, and some maps also run in reverse. The mapper is created once from that static
 * configuration, and every instance hands out the same mapper through GetMapper.
 */
using AutoMapper;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Models;
using MelriVik.UpdateService.Common.Rest;

namespace MelriVik.GoCurrent.Client.Common.Servers
{
    public class RestMappings
    {
        private static readonly MapperConfiguration _mapperConfig = new MapperConfiguration(cfg =>
        {
            // A single converter instance is shared by all five telemetry timestamp members below,
            // turning each DateTime into a DateTimeOffset.
            var dateTimeToDateTimeOffsetConverter = new DateTimeToDateTimeOffsetConverter();

            cfg.CreateMap<PackageVersionFileDto, PackageFile>()
               .ForMember(dest => dest.Destination, opt => opt.MapFrom(src => src.FilePath));
            // Error and the client and API user members are ignored, so the mapping leaves them at
            // their default values on the resulting DTO.
            cfg.CreateMap<InstallTelemetry, InstallTelemetryDto>()
                .ForMember(m => m.Error, opt => opt.Ignore())
                .ForMember(dest => dest.ClientLabel, opt => opt.Ignore())
                .ForMember(dest => dest.ClientId, opt => opt.Ignore())
                .ForMember(dest => dest.ApiUser, opt => opt.Ignore())
                .ForMember(dest => dest.ApiUserId, opt => opt.Ignore())
                .ForMember(dest => dest.DownloadStart, opt => opt.ConvertUsing(dateTimeToDateTimeOffsetConverter))
                .ForMember(dest => dest.DownloadEnd, opt => opt.ConvertUsing(dateTimeToDateTimeOffsetConverter))
                .ForMember(dest => dest.InstallStart, opt => opt.ConvertUsing(dateTimeToDateTimeOffsetConverter))
                .ForMember(dest => dest.InstallEnd, opt => opt.ConvertUsing(dateTimeToDateTimeOffsetConverter))
                .ForMember(dest => dest.End, opt => opt.ConvertUsing(dateTimeToDateTimeOffsetConverter));
            cfg.CreateMap<InstallTelemetryPackage, InstallTelemetryPackageDto>();
            cfg.CreateMap<InstallTelemetryExecution, InstallTelemetryExecutionDto>();
            cfg.CreateMap<InstallerDto, InstallerDetails>()
                .ForMember(dest => dest.Guid, opt => opt.MapFrom(src => src.InstallerId));
            cfg.CreateMap<InstallerPackageDto, InstallerPackage>()
                .ForMember(dest => dest.Index, opt => opt.Ignore());
            cfg.CreateMap<InstallerInstructionDto, InstallerInstruction>();
            cfg.CreateMap<PackageVersionDto, GetPackageVersionDetailsResponse>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.PackageId));

            // Two ServerInfoDto types from different imported namespaces both map to ServerInfo,
            // so each needs its full name to avoid ambiguity.
            cfg.CreateMap<MelriVik.GoCurrent.Common.Models.ServerInfoDto, ServerInfo>().
                ForMember(dest => dest.AuthenticationType, opt => opt.MapFrom(src => src.ClientAuthenticationType));
            cfg.CreateMap<MelriVik.UpdateService.Common.Rest.ServerInfoDto, ServerInfo>()
                .ForMember(dest => dest.AuthenticationType, opt => opt.MapFrom(src => src.ClientAuthenticationType));
            cfg.CreateMap<MicrosoftSettingsDto, MicrosoftInfo>();

            cfg.CreateMap<InstallInstructionDto, InstallInstructionServerDb>()
                .ForMember(dest => dest.InstallInstructionId, opt => opt.MapFrom(src => src.InstallInstructionId ?? System.Guid.NewGuid()))
                .ReverseMap();
            cfg.CreateMap<InstallInstructionStepDto, Step>()
                .ForMember(dest => dest.InstallInstructionStepId, opt => opt.MapFrom(src => src.InstallInstructionStepId ?? System.Guid.NewGuid()))
                .ForMember(dest => dest.InstallInstruction, opt => opt.Ignore())
                .ForMember(dest => dest.InstallInstructionId, opt => opt.MapFrom(src => src.InstallInstructionId));
            cfg.CreateMap<InstallInstructionStepArgumentDto, Arguments>()
                .ForMember(dest => dest.ArgumentGuid, opt => opt.MapFrom(src => src.InstallInstructionStepArgumentId))
                .ForMember(dest => dest.Step, opt => opt.Ignore())
                .ReverseMap();

            // ForAllMaps applies MaxDepth(64) to every map registered above, capping nested
            // mapping at 64 levels.
            cfg.ForAllMaps((_, map) =>
            {
                map.MaxDepth(64);
            });
        });

        /// <summary>
        /// Static initializers run in text order, so this must stay below _mapperConfig; otherwise
        /// CreateMapper would be called on null.
        /// </summary>
        private static readonly IMapper _mapper = _mapperConfig.CreateMapper();

        public IMapper GetMapper()
        {
            return _mapper;
        }
    }
}
