using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static SyviRix.Tests.PixRulesTests;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace SyviRix.Tests;

/// <summary>CoverageDialogs.Verify's rules without window capture.</summary>
public class CoverageRulesTests {
    /// <summary>
    /// Six options, one per kind. FAMILY_PACKAGE costs 1999 here, the same as the FAM_L3250 offer
    /// in Profile(), so the recharge check below can compare the two prices.
    /// </summary>
    static D Coverage() => Parse("{'requestedModel':'L3250','reason':'FAMILY_INCOMPATIBLE','activeFamilies':[{'models':['L5290','L5190','L455','L565']}],'options':["
        + "{'kind':'SINGLE_RESET','amountCents':999},{'kind':'FAMILY_PACKAGE','familyCode':'FAM_L3250','amountCents':1999},"
        + "{'kind':'MERCADO_LIVRE','familyCode':'FAM_L3250','amountCents':2499,'url':'https://produto.mercadolivre.com.br/MLB-123456789'},{'kind':'MONTHLY_UNLIMITED','amountCents':9999},"
        + "{'kind':'GENERAL_PREPAID_CREDIT','amountCents':1500,'credits':15},{'kind':'SUPPORT','amountCents':null,'url':'https://wa.me/5500123456789?text=Resumo'}]}");
    static bool Link(string kind, string url) => CoverageWindow.AllowedLink(kind, url);

    /// <summary>
    /// The prompt needs status FAILED and a non-empty failure_code. NO_BENEFIT prompts as well, so
    /// the rule is not tied to FAMILY_INCOMPATIBLE.
    /// </summary>
    [Fact] public void PromptOnlyForServerConfirmedBenefitBlock() => Gui.Run(() => {
        var flow = new D { { "id", "qa-family" }, { "status", "FAILED" }, { "failure_code", "FAMILY_INCOMPATIBLE" }, { "coverage", Coverage() } };
        Assert.True(CoverageDialogs.Required(flow));
        flow["status"] = "UNCONFIRMED"; Assert.False(CoverageDialogs.Required(flow));
        flow["status"] = "FAILED"; flow["failure_code"] = ""; Assert.False(CoverageDialogs.Required(flow));
        flow["failure_code"] = "NO_BENEFIT"; Assert.True(CoverageDialogs.Required(flow));
    });

    [Fact] public void WindowShowsModelMergedFamilyAndSixUnclippedChoices() => Gui.Run(() => {
        using (var d = new CoverageWindow(Coverage())) {
            d.Show(); Application.DoEvents(); var labels = All(d).OfType<Label>();
            // The four active models are joined with " / " into one label rather than shown as
            // separate rows.
            Assert.Equal(6, d.Choices.Count); Assert.Contains(labels, l => l.Text == "Epson L3250"); Assert.Contains(labels, l => l.Text.Contains("L5290 / L5190"));
            Assert.False(Clipped(d));
        }
    });

    /// <summary>
    /// Only the four Pix kinds are clicked; MERCADO_LIVRE and SUPPORT carry links, not purchases.
    /// </summary>
    [Fact] public void EachPixChoiceKeepsKindAndFamilyInRecharge() => Gui.Run(() => {
        using (var api = new Api(null)) foreach (var kind in new[] { "SINGLE_RESET", "FAMILY_PACKAGE", "MONTHLY_UNLIMITED", "GENERAL_PREPAID_CREDIT" })
            using (var d = new CoverageWindow(Coverage())) {
                d.Show(); d.Choices.Single(b => T(Data.Object(b.Tag), "kind") == kind).PerformClick();
                Assert.Equal(kind, T(d.SelectedPurchase, "kind")); var family = T(d.SelectedPurchase, "familyCode");
                using (var r = new RechargeWindow(api, Profile(), Dir(), () => Task.FromResult(true), kind, family)) {
                    Assert.Equal(kind, T(r.SelectedOption, "kind")); Assert.Equal(family, T(r.SelectedOption, "familyCode"));
                    // 1999 is both the coverage amount and the profile offer price, so either
                    // source gives the same figure.
                    if (kind == "FAMILY_PACKAGE") Assert.Equal(1999, Convert.ToInt32(r.SelectedOption["price"]));
                }
            }
    });

    /// <summary>
    /// The window opens on FAMILY_PACKAGE, but a pending charge replaces the selection with its own
    /// kind, amount and credits.
    /// </summary>
    [Fact] public void PendingChargeKeepsItsOwnProductAmountFamilyAndCredits() => Gui.Run(() => {
        using (var api = new Api(null)) using (var r = new RechargeWindow(api, Profile(), Dir(), () => Task.FromResult(true), "FAMILY_PACKAGE", "FAM_L3250")) {
            var families = Combo(r); var handle = families.Handle;
            var pending = new D { { "kind", "SINGLE_RESET" }, { "familyCode", "" }, { "credits", 2 }, { "amountCents", 700 } };
            r.ApplyPaymentProduct(pending);
            Assert.Equal("SINGLE_RESET", T(r.SelectedOption, "kind")); Assert.Equal(700, Convert.ToInt32(r.SelectedOption["price"]));
            Assert.True(Shows(r, AccountDialogs.Money(700))); Assert.True(families.Enabled);
            // Gerar PIX stays off while a charge is pending, even though the family list is
            // enabled.
            Assert.False(Button(r, "GeneratePix").Enabled);
            pending["kind"] = "FAMILY_PACKAGE"; pending["familyCode"] = "FAM_REMOVED"; r.ApplyPaymentProduct(pending);
            // A family code missing from the profile offers is still selected and shown by its
            // code.
            Assert.Equal("FAM_REMOVED", T(r.SelectedOption, "familyCode")); Assert.Contains("FAM_REMOVED", families.Text);
            pending["kind"] = "GENERAL_PREPAID_CREDIT"; pending["familyCode"] = ""; pending["credits"] = 7; r.ApplyPaymentProduct(pending);
            Assert.Contains("7 créditos", families.Text);
        }
    });

    [Fact] public void OnlyAuthorisedMarketplaceAndSupportLinks() => Gui.Run(() => {
        Assert.True(Link("SUPPORT", "https://wa.me/5500123456789?text=Resumo")); Assert.True(Link("MERCADO_LIVRE", "https://produto.mercadolivre.com.br/MLB-123456789"));
        // The same host with another number and no text is refused, so the whole link is matched,
        // not just the host.
        Assert.False(Link("SUPPORT", "https://wa.me/5511111111111"));
        // Refused: a host that only begins with the marketplace name, and a non-http scheme.
        foreach (var url in new[] { "https://evil.invalid", "javascript:alert(1)", "https://produto.mercadolivre.com.br.evil.invalid/file" }) Assert.False(Link("MERCADO_LIVRE", url));
    });
}
