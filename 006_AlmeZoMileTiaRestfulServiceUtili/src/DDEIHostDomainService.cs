/*
 * Binds the generic host-domains lookup to DDEILog records, unchanged.
 */
namespace AlmeZo.MileTia.RestfulServiceUtility
{
    class DDEIHostDomainService : DomainToolsHostDomainsService<DDEILog>
    {
    }
}
