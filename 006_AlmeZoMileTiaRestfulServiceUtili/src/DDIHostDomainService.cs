/*
 * Binds the generic host-domains lookup to DDILog records, unchanged.
 */
namespace AlmeZo.MileTia.RestfulServiceUtility
{
    class DDIHostDomainService : DomainToolsHostDomainsService<DDILog>
    {
    }
}
