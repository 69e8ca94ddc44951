using System;

namespace QuanoVex.Constants
{
    /// <summary>
    /// Ids of the roles that App_Data/schema.sql seeds in AspNetRoles.
    /// </summary>
    public static class RolesConstants
    {
        public static readonly Guid UserId = new Guid("b1f4a1c2-5d3e-4f60-9a71-2c8d0e6f3b02");
        public static readonly Guid AgencyPartnerId = new Guid("c2a5b2d3-6e4f-4071-8b82-3d9e1f704c03");
    }
}
