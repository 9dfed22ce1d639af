/*
 * Tests the ManagementServiceClient, ServiceHelper, CollaborateHelper feature flags,
 * ParallelTaskQueue and UPI config reading against the shared Host fixture. xUnit builds a new
 * instance of the class for each test, so the constructor calls Host.Fill before every test, and
 * each test gets its own client. Several tests change static state: ManageSSO.UserId,
 * ManageSSO.Server, CloudStore.FeatureFlags and a file on disk. The Host collection keeps these
 * tests from running at the same time as other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Bcg;
using Autodesk.C4R.Client.Entities;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Services;
using Autodesk.RevitServer.Management.Client.ObjectModel;
using Xunit;

namespace CollaborateDB.Tests
{
    [Collection("Host")]
    public class ServiceTests
    {
        private readonly ManagementServiceClient client = new ManagementServiceClient();

        public ServiceTests(Host host)
        {
            Host.Fill();
        }

        /// <summary>
        /// Parses a JSON list of projects and returns their names in sorted order, so the
        /// assertions do not depend on the order the service returns them in. For example, a list
        /// holding Tower and then Bridge gives ["Bridge", "Tower"].
        /// </summary>
        private static string[] Names(string projectsJson)
        {
            return ServiceHelper.parseJSON<List<Project>>(projectsJson).Select(p => p.Name).OrderBy(n => n).ToArray();
        }

        [Fact] // J19
        public void TheLicenceServerRefusesAccess()
        {
            // Both checks are expected to be false for the user that Host.Fill signs in.
            Assert.False(client.checkAccess());
            Assert.False(client.checkCloudModelsAccess());

            // Nobody signed in: the user service answers 401, and the checks still give false.
            ManageSSO.UserId = null;
            Assert.False(client.checkAccess());
            Assert.False(client.checkCloudModelsAccess());
        }

        [Fact] // J20
        public void ProjectsAreReadAtTheRunningVersionAndOlderOnesUpgraded()
        {
            // Only projects at the running version are listed. Old Tower shows up only among the
            // projects that can be upgraded.
            Assert.Equal(new[] { "Bridge", "Tower" }, Names(client.getProjects("US")));
            Assert.Equal(new[] { "Old Tower" }, Names(client.getUpgradeProjects("US")));

            // The upgrade returns the project as JSON at Revit2025. After that, Old Tower is no
            // longer offered for upgrade.
            var upgraded = ServiceHelper.parseJSON<Project>(client.upgradeProject("US", Host.OldTowerGuid));
            Assert.Equal(ProjectVersion.Revit2025, upgraded.Version);
            Assert.Empty(Names(client.getUpgradeProjects("US")));
            Assert.Equal("Tower", ServiceHelper.parseJSON<Project>(client.getProject("US", Host.TowerGuid)).Name);
        }

        [Fact]
        public async Task ARegionWithoutAnEndpointGivesNoProjects()
        {
            // For a region with no endpoint, getProjects still returns an empty list, while the
            // other calls return null.
            Assert.Empty(Names(client.getProjects("MARS")));
            Assert.Null(client.getUpgradeProjects("MARS"));
            Assert.Null(client.upgradeProject("MARS", Host.OldTowerGuid));
            Assert.Null(await client.getProjectAsync("MARS", Host.TowerGuid));
        }

        [Fact] // J21
        public async Task AModelIsReadWithItsPermittedUsersButNotTheSignedInUser()
        {
            var model = await client.getModelAsync("US", Host.TowerGuid, Host.StructureGuid);
            // The model's Users list holds only sam. The signed-in user, alex, is left out even
            // though alex has permission in the store.
            Assert.Equal(new[] { "Tower Structure", "sam" }, new[] { model.Name }.Concat(model.Users));
            var names = client.getProjectModelNames("US", Host.TowerGuid);
            // The result is keyed by model GUID, so the test checks both the set of names and the
            // lookup of a single name.
            Assert.Equal(new[] { "Tower Architecture", "Tower Structure" }, names.Values.OrderBy(n => n));
            Assert.Equal("Tower Structure", names[Host.StructureGuid]);
        }

        [Fact]
        public async Task ModelsAreDeletedRecoveredRenamedAndTheirUsersRelinquished()
        {
            // Deleting removes the model from the name map, and recovering puts it back under the
            // same GUID.
            client.deleteModel("US", Host.TowerGuid, Host.StructureGuid);
            Assert.False(client.getProjectModelNames("US", Host.TowerGuid).ContainsKey(Host.StructureGuid));
            client.recoverModel("US", Host.TowerGuid, Host.StructureGuid);
            Assert.True(client.getProjectModelNames("US", Host.TowerGuid).ContainsKey(Host.StructureGuid));

            Assert.Contains("\"Name\":\"Tower Frame\"", client.renameModel("US", Host.TowerGuid, Host.StructureGuid, "Tower Frame"));
            // Renaming a model GUID that the project does not hold returns null rather than JSON.
            Assert.Null(client.renameModel("US", Host.TowerGuid, Guid.NewGuid(), "Nothing"));

            // The returned model lists no users after sam and alex are relinquished, yet the store
            // still gives alex permission. This matches the reading path, which leaves out the
            // signed-in user.
            Assert.Empty((await client.relinquishUsers("US", Host.TowerGuid, Host.StructureGuid, new[] { "sam", "alex" })).Users);
            Assert.Equal(new[] { "alex" }, CloudStore.FindModel(Host.TowerGuid, Host.StructureGuid).UsersWithPermission);
        }

        [Fact] // J22
        public void ServiceHelperConvertsJsonAndSignsWithTheSignedInUser()
        {
            var user = new User { Id = "user-1" };
            string json = ServiceHelper.convertJSON(user);
            Assert.Equal("user-1", ServiceHelper.parseJSON<User>(json).Id);
            // getJSONFromTask gives the same JSON that convertJSON gives for the task's result.
            Assert.Equal(json, ServiceHelper.getJSONFromTask(Task.FromResult(user)));
            Assert.Equal(new[] { "alex", "user-1" }, new[] { ServiceHelper.getLoginName(), ServiceHelper.getLoginId() });

            // The OAuth header carries the signed-in user's token as a quoted oauth_token
            // parameter.
            var header = ServiceHelper.SignRequest(new UserRequest());
            Assert.Equal("OAuth", header.Scheme);
            Assert.Contains("oauth_token=\"token-1\"", header.Parameter);
            var builder = new UriStringBuilder("https://accounts.example");
            ServiceHelper.addOAuthQueryParams(builder);
            // The query adds oauth_token first and then oauth_user_id.
            Assert.Equal("?oauth_token=token-1&oauth_user_id=user-1", builder.ToUri().Query);
        }

        [Fact]
        public void ARedirectToAServerOutsideTheListIsNotOpened()
        {
            // Server indexes 3 and -1 both fall outside the server list. The test makes no
            // assertion, so it passes as long as neither redirect throws.
            ManageSSO.Server = 3;
            ServiceHelper.OxygenRedirectToUrl("https://files.example/tower");
            ManageSSO.Server = -1;
            ServiceHelper.OxygenRedirectToUrl("https://files.example/tower");
        }

        [Fact] // J23
        public async Task TheBetaFlagIsOnAndOtherFlagsAreAskedOfTheService()
        {
            var helper = CollaborateHelper.GetInstance();
            CloudStore.FeatureFlags["urn:flags:on"] = true;
            CloudStore.FeatureFlags["urn:flags:off"] = false;
            // The Forge DM flag comes back true even when the default is false. Flags the store
            // knows return their stored value, and unknown flags return the default passed in.
            Assert.True(await helper.CheckFeatureFlag(CollaborateHelper.ForgeDmFeatureFlag, false));
            Assert.True(await helper.CheckFeatureFlag("urn:flags:on", false));
            Assert.False(await helper.CheckFeatureFlag("urn:flags:off", true));
            Assert.True(await helper.CheckFeatureFlag("urn:flags:unknown", true));
            Assert.False(await helper.CheckFeatureFlag("urn:flags:unknown", false));
        }

        [Fact] // J24
        public async Task TheQueueRunsAtMostNTasksAndStartsWaitingOnesInArrivalOrder()
        {
            // Each gate decides when the task for its context finishes, so the test controls the
            // order in which tasks complete.
            var gates = Enumerable.Range(0, 4).Select(_ => new TaskCompletionSource<int>()).ToArray();
            var started = new List<int>();
            var tokens = new List<CancellationToken>();
            // The queue allows two tasks to run at once. The callback records each context and the
            // cancellation token it receives.
            var queue = ParallelTaskQueue.Create<int, Task<int>>(2, (context, token) =>
            {
                started.Add(context);
                tokens.Add(token);
                // The last context gets no task, after waiting for a free slot.
                return context < 4 ? gates[context].Task : null;
            });
            for (int i = 0; i < 5; i++)
            {
                queue.Enqueue(i);
            }
            // All five contexts have been enqueued, but only 0 and 1 have started, because both
            // slots are taken.
            Assert.Equal(new[] { 0, 1 }, started);

            gates[1].SetResult(1);
            // Dequeue returns the first task to finish, not the first one enqueued. Finishing task
            // 1 frees a slot, so context 2 starts.
            Assert.Equal(1, (await queue.Dequeue()).Item1);
            Assert.Equal(new[] { 0, 1, 2 }, started);
            gates[0].SetResult(0);
            gates[2].SetResult(2);
            // Tasks 0 and 2 have both finished, and dequeuing 0 frees room for contexts 3 and 4.
            // Context 4 gets a null task.
            Assert.Equal(0, (await queue.Dequeue()).Item1);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, started);

            queue.Dispose();
            // Disposing the queue cancels every token it handed out.
            Assert.True(tokens.All(t => t.IsCancellationRequested));
            gates[3].SetResult(3);
            // Results that finish before or after Dispose can still be dequeued, in completion
            // order. Once none are left, Dequeue throws.
            Assert.Equal(new[] { 2, 3 }, new[] { (await queue.Dequeue()).Item1, (await queue.Dequeue()).Item1 });
            await Assert.ThrowsAsync<InvalidOperationException>(() => queue.Dequeue());
        }

        [Fact] // J25
        public void TheUpiConfigIsReadBesideTheAssemblyOrDefaults()
        {
            // The config is read from UPI/upiconfig.xml in the folder that holds the assembly.
            string directory = Path.GetDirectoryName(typeof(UPIUtilitySCH).Assembly.Location);
            var config = UPIUtilitySCH.GetUPIConfig();
            Assert.Equal(new[] { "REVIT", "2025", "2025" }, new[] { config.Product, config.Release, config.Master });
            // Build is taken from the file version of CollaborateDB.dll.
            Assert.Equal(FileVersionInfo.GetVersionInfo(Path.Combine(directory, "CollaborateDB.dll")).FileVersion, config.Build);
            Assert.False(string.IsNullOrEmpty(config.Build));

            string file = Path.Combine(directory, "UPI", "upiconfig.xml");
            // The file is moved aside so the defaults path runs. The finally block moves it back
            // so later tests find it again.
            File.Move(file, file + ".moved");
            try
            {
                var defaults = UPIUtilitySCH.GetUPIConfig();
                // Without the file, Product stays REVIT and every other field is empty.
                Assert.Equal(new[] { "REVIT", "", "", "" }, new[] { defaults.Product, defaults.Release, defaults.Master, defaults.Build });
            }
            finally
            {
                File.Move(file + ".moved", file);
            }
        }
    }
}
