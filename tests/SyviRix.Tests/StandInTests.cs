using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SyviRix.Tests {
    /// <summary>
    /// The real Api against the service stand-in, reached through the SYVIRIX_SERVICE setting.
    /// </summary>
    public class StandInTests {
        [Fact]
        public void ApiReachesTheStandInThroughTheSetting() => Gui.Run(() => {
            using (var service = new Service())
            using (var api = new Api(null) { Token = "token-api" }) {
                var account = Gui.Wait(api.Call("/api/desktop/account", "GET", null));
                Assert.Equal("7", Data.Text(Data.Object(account["wallet"]), "balance"));
                var page = Gui.Wait(api.History("jobs", 20));
                // A page of 20 returns all 5 jobs, with has_next false.
                Assert.Equal(5, ((System.Collections.IEnumerable)page["jobs"]).Cast<object>().Count()); Assert.False((bool)Data.Object(page["page"])["has_next"]);
                var request = new Dictionary<string, object> { { "requestId", Guid.NewGuid().ToString() }, { "kind", "SINGLE_RESET" }, { "familyCode", "" }, { "credits", 1 } };
                var charge = Gui.Wait(api.Call("/api/desktop/payments", "POST", request));
                Assert.Equal(999, Convert.ToInt32(charge["price"]));
                var path = "/api/desktop/payments/" + Data.Text(charge, "id");
                Assert.Equal("PENDING", Data.Text(Gui.Wait(api.Call(path, "GET", null)), "status"));
                // Cancelling a charge settles it at once and moves its status from PENDING to
                // CANCELLED.
                Assert.Equal(true, Gui.Wait(api.Call(path, "DELETE", new Dictionary<string, object> { { "cancel", true } }))["settled"]);
                Assert.Equal("CANCELLED", Data.Text(Gui.Wait(api.Call(path, "GET", null)), "status"));
                var refused = Assert.Throws<ApiException>(() => Gui.Wait(api.Call("/api/desktop/activate", "POST", new Dictionary<string, object> { { "key", "RI-" + new string('A', 61) } })));
                Assert.Equal(403, refused.Code); Assert.Contains("Chave", refused.Message);
                service.Post("/__test/revoke", new { token = "token-api" });
                // After the revoke, the same token gets 401.
                Assert.Equal(401, Assert.Throws<ApiException>(() => Gui.Wait(api.Call("/api/desktop/account", "GET", null))).Code);
            }
            // Disposing the service must leave SYVIRIX_SERVICE unset.
            Assert.Null(Environment.GetEnvironmentVariable("SYVIRIX_SERVICE"));
        });
    }
}
