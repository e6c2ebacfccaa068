using System.IO;
using MendAndRecycleUpdate;
using RimWorld;
using Verse;
using Xunit;

namespace MendAndRecycleUpdate.Tests
{
    public class MakeNewBillTests
    {
        [Fact]
        public void MakeNewBillGivesMaintenanceBillOnlyForMaintenanceRecipes()
        {
            var root = Path.Combine(Path.GetTempPath(), "MendAndRecycleUpdateTest");
            Directory.CreateDirectory(Path.Combine(root, "About"));
            File.WriteAllText(Path.Combine(root, "About", "About.xml"), "<ModMetaData><packageId>test.mod</packageId></ModMetaData>");
            GenFilePaths.ConfigFolderPath = Path.Combine(root, "Config");
            new MendAndRecycleUpdateMod(new ModContentPack(root));

            var repair = new RecipeDef { defName = "MendAndRecycle_Update_Repair_Weapon" };
            var other = new RecipeDef { defName = "Make_Gladius" };

            Assert.IsType<Bill_Maintenance>(BillUtility.MakeNewBill(repair));
            Assert.IsNotType<Bill_Maintenance>(BillUtility.MakeNewBill(other));
        }
    }
}
