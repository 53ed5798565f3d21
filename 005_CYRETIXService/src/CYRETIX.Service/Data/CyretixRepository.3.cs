using CYRETIX.Service.Data.Interfaces;

namespace CYRETIX.Service.Data
{
    public partial class CyretixRepository : ICyretixRepository
    {
    }
}
