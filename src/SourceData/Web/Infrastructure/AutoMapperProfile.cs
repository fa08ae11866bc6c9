/*
 * An AutoMapper profile whose constructor defines no mappings; the module registration adds an
 * instance of it to the caller's profile list.
 */
using AutoMapper;
using ElnoVel.SourceData.Abstractions.Contract;
using ElnoVel.SourceData.Data;
using ElnoVel.SourceData.Definition;
using ElnoVel.SourceData.Organigram;
using ElnoVel.SourceData.Web.Extensions;

namespace ElnoVel.SourceData.Web.Infrastructure
{
    public class AutoMapperProfile : Profile
    {
        public AutoMapperProfile()
        {
        }
    }
}
