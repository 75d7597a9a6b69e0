/*
 * Covers three parts of the management code on a test site. The system health report must be clean
 * on a fresh installation and then name each planted fault. The endpoint manager maps virtual
 * service paths and profiles to a service kind, handler and project. The WSDL filter stream
 * rewrites a service address while the response is being written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Allavan.WebManagement.Core;
using CaldeRix;
using Xunit;

namespace LicenseServer.Tests
{
    public class HealthAndEndpointTests
    {
        [Fact]
        public void HealthCheckReportsACompleteInstallationHealthyAndEachFault()
        {
            using (var site = new TestSite().Install())
            {
                DatabaseSchemaManager.EnsureReady();
                SystemHealthReport report = SystemHealthService.GetReport(true);
                // The issue codes and titles are joined into the failure message, so a failed
                // check shows what made the report unhealthy.
                Assert.True(report.IsHealthy, string.Join("; ", report.Issues.Select(i => i.Code + ": " + i.Title)));

                using (DataBase db = DBHelper.GetDataBase())
                {
                    // Two bare floating-license rows and one dropped index create two findings.
                    // The unlinked rows form a single warning with a count of 2, and the missing
                    // index is one affected item whose example names it.
                    db.ExecuteNonQuery("INSERT INTO [FloatingLicense] ([FloatingLicenseID]) VALUES ('f1'), ('f2'); DROP INDEX [IX_Sale_Product]");
                }
                report = SystemHealthService.GetReport(true);
                SystemHealthIssue unlinked = report.Issues.Single(i => i.Code == "floating-license-without-license");
                Assert.Equal(2, unlinked.AffectedCount);
                Assert.Equal(SystemHealthSeverity.Warning, unlinked.Severity);
                SystemHealthIssue indexes = report.Issues.Single(i => i.Code == "missing-indexes");
                Assert.Equal(1, indexes.AffectedCount);
                Assert.Contains("IX_Sale_Product", indexes.Examples.Single());
            }
        }

        [Fact]
        public void EndpointProfilesRouteVirtualPathsToTheirProject()
        {
            using (var site = new TestSite().Install())
            {
                string route, handler;
                LicensingServiceKind kind;
                // The route segment comes back lowercased (Shop-1 becomes shop-1), the file name
                // selects the service kind, and the handler is the root-level .asmx path. An
                // unknown file name, or a route that starts with a dash, does not match.
                Assert.True(ServiceEndpointManager.TryMatchVirtualPath("~/services/Shop-1/FloatingLicenseService.asmx", out route, out kind, out handler));
                Assert.Equal("shop-1", route);
                Assert.Equal(LicensingServiceKind.Floating, kind);
                Assert.Equal("~/FloatingLicenseService.asmx", handler);
                Assert.False(ServiceEndpointManager.TryMatchVirtualPath("~/services/shop-1/Other.asmx", out route, out kind, out handler));
                Assert.False(ServiceEndpointManager.TryMatchVirtualPath("~/services/-bad/ValidationService.asmx", out route, out kind, out handler));

                // With the flags used at creation, Validation resolves to project pr and its
                // project file in App_Data as a non-legacy endpoint. Floating does not resolve
                // either with these flags or with the updated ones.
                string id = ServiceEndpointManager.CreateProfile("Shop", "shop-1", "pr", true, false, true);
                LicensingServiceContext context;
                Assert.True(ServiceEndpointManager.TryResolveVirtual("shop-1", LicensingServiceKind.Validation, out context));
                Assert.Equal("pr", context.ProjectId);
                Assert.Equal(Path.Combine(site.AppData, TestSite.ProjectFile), context.ProjectFilePath);
                Assert.False(context.IsLegacyEndpoint);
                Assert.False(ServiceEndpointManager.TryResolveVirtual("shop-1", LicensingServiceKind.Floating, out context));

                ServiceEndpointManager.UpdateProfile(id, "Shop", "shop-1", "pr", true, true, false);
                Assert.False(ServiceEndpointManager.TryResolveVirtual("shop-1", LicensingServiceKind.Floating, out context));
                Assert.Equal("Shop", ServiceEndpointManager.GetProfiles().Single().Name);
                ServiceEndpointManager.DeleteProfile(id);
                Assert.Empty(ServiceEndpointManager.GetProfiles());

                // With every profile deleted, the legacy resolution for Floating still returns
                // project pr and is marked as legacy.
                LicensingServiceContext legacy = ServiceEndpointManager.ResolveLegacy(LicensingServiceKind.Floating);
                Assert.True(legacy.IsLegacyEndpoint);
                Assert.Equal("pr", legacy.ProjectId);
                Assert.Equal(LicensingServiceKind.Floating, legacy.ServiceKind);
            }
        }

        [Fact]
        public void WsdlFilterRewritesThePhysicalAddress()
        {
            var sink = new MemoryStream();
            // The source address differs in case (HOST against host) and is split across two
            // writes at byte 10, so the replacement must match without regard to case and across
            // write boundaries. The sink is read only after the filter has been disposed.
            using (var filter = new ServiceWsdlAddressFilter(sink, "http://host/ValidationService.asmx", "http://host/services/shop-1/ValidationService.asmx", Encoding.UTF8))
            {
                byte[] wsdl = Encoding.UTF8.GetBytes("<soap:address location=\"http://HOST/ValidationService.asmx\" />");
                filter.Write(wsdl, 0, 10);
                filter.Write(wsdl, 10, wsdl.Length - 10);
            }
            Assert.Equal("<soap:address location=\"http://host/services/shop-1/ValidationService.asmx\" />", Encoding.UTF8.GetString(sink.ToArray()));
        }
    }
}
