using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GARRORA.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GarroraDbContext))]
    [Migration("20261008121444_Phase5H_MarketingAndChannelDomain")]
    public partial class Phase5H_MarketingAndChannelDomain : Migration
    {
    }
}
