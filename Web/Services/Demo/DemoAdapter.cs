/*
 * Serves a fixed, made-up server so the app can show builds, work-item queries and releases
 * without a real connection. GetMetadata lists the definitions and queries a user can pick.
 * GetState returns their current state, keeping only the ids named in the request, so ids must
 * match between the two for anything to show. Build and query states are rebuilt on every call,
 * while release definitions are generated once per instance and cached. Every timestamp is an
 * offset from startTime, which is set when the adapter is created, so relative times stay the same
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Monitoring.V2;
using Web.Models;
using Web.Services.Builds;

namespace Web.Services.Demo
{
    public class DemoAdapter: ServerAdapterBase<Jalrivan.Entities.Connector.V1.TfsConnectionSettings>
    {
        /// <summary>
        /// Number of generated release definitions, with ids "rd-0" to "rd-199". GetMetadata and
        /// GetReleaseDefinitionStates both loop to this value, so the two lists stay matched when
        /// it changes.
        /// </summary>
        const int GeneratedReleaseCount = 200;
        private readonly User currentUser;
        private readonly User otherUser;
        private readonly InstanceLogger Log;
        /// <summary>
        /// Null until the first GetState call fills it; later calls reuse the same objects.
        /// </summary>
        private List<ReleaseDefinitionState> allReleaseDefinitionStates;
        /// <summary>
        /// Fixed at construction. All build and release times derive from it, so repeated GetState
        /// calls report the same times instead of drifting with the clock.
        /// </summary>
        private DateTime startTime = DateTime.UtcNow;

        public DemoAdapter(string loggingInstanceId)
        {
            Log = new InstanceLogger(GetType());
            Log.InstanceId = loggingInstanceId;

            currentUser = new User("demo-user", "Tim Drake");
            otherUser = new User("demo-user-2", "James Gordon");
        }

        /// <summary>
        /// Describes one space with five build definitions, one work-item query and 201 release
        /// definitions: one fixed plus GeneratedReleaseCount generated. GetState later filters on
        /// the ids given here.
        /// </summary>
        public override async Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken)
        {
            var spaces = new List<SpaceMetadata>();
            var buildMetadata = new List<BuildDefinitionMetadata>();
            buildMetadata.Add(new BuildDefinitionMetadata("gated", "Gated check-in build", "", null));
            buildMetadata.Add(new BuildDefinitionMetadata("web", "Fabricat web", "", null));
            buildMetadata.Add(new BuildDefinitionMetadata("nightly", "Nightly build", "", null));
            buildMetadata.Add(new BuildDefinitionMetadata("integration", "Integration build", "", null));
            buildMetadata.Add(new BuildDefinitionMetadata("ext", "Extended test run", "", null));

            var queryMetadata = new List<WorkItemQueryMetadata>();
            queryMetadata.Add(new WorkItemQueryMetadata("mybugs", "My Bugs", "", null));

            
            var releaseManagementMetadata = new List<ReleaseDefinitionMetadata>();
            releaseManagementMetadata.Add(new ReleaseDefinitionMetadata("weekly", "Weekly Release", "", null));

            for (var i = 0; i < GeneratedReleaseCount; i++)
            {
                releaseManagementMetadata.Add(new ReleaseDefinitionMetadata("rd-" + i, "Release App " + i, "", "LoadCat"));
            }
            
            SpaceMetadata space = new SpaceMetadata("fabricat", "fabricat", null, null, buildMetadata, queryMetadata, releaseManagementMetadata, null, false);
            spaces.Add(space);

            var currentUser = await GetCurrentUser();

            return new ServerMetadata("demo", "demo", "fabricat", null, currentUser, spaces, true, null);
        }

        public override async Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken)
        {
            var spaces = new List<SpaceState>();

            var buildDefinitions = GetBuildDefinitionStates();
            
            var queries = GetWorkItemQueryStates();

            if (allReleaseDefinitionStates == null)
            {
                allReleaseDefinitionStates = GetReleaseDefinitionStates();
            }

            // ToList copies the cached list, so the RemoveAll below trims only this response and
            // never the cache.
            var requestedReleaseDefinitions = allReleaseDefinitionStates.ToList();

            // Single throws unless the request carries exactly one space entry; that entry's lists
            // apply to the lone demo space.
            var requestForAllSpaces = stateRequest.Spaces.Single();
            var requestedBuilds = requestForAllSpaces.BuildDefinitions.Select(d => d.Id).ToList();
            buildDefinitions.RemoveAll(d => !requestedBuilds.Contains(d.Id));

            var requestedQueries = requestForAllSpaces.WorkItemQueries.Select(d => d.Id).ToList();
            queries.RemoveAll(wiq => !requestedQueries.Contains(wiq.Id));

            // A null release list means no filter, so every cached definition is returned; an
            // empty list removes them all.
            if (requestForAllSpaces.ReleaseDefinitions != null)
            {
                var requestedReleaseDefinitionIds = requestForAllSpaces.ReleaseDefinitions.Select(d => d.Id).ToList();
                requestedReleaseDefinitions.RemoveAll(d => !requestedReleaseDefinitionIds.Contains(d.Id));
            }
            
            var spaceState = new SpaceState("fabricat", buildDefinitions, queries, requestedReleaseDefinitions, null, null);
            spaces.Add(spaceState);

            return new ServerState("demo", "demo", spaces);
        }

        /// <summary>
        /// Builds five definitions: three with one all-branches entry, a master-only nightly, and
        /// an integration definition with three branches. Their times follow from the build numbers
        /// passed to GetBuild.
        /// </summary>
        private List<BuildDefinitionState> GetBuildDefinitionStates()
        {
            var result = new List<BuildDefinitionState>();
            result.Add(new BuildDefinitionState("gated", 
                new BuildBranchState(BuildBranchState.AllBranchesId,
                    GetBuild(100, BuildStatus.Succeeded, currentUser), 
                    GetBuild(101, BuildStatus.Succeeded, currentUser),
                    GetBuild(102, BuildStatus.PartiallySucceeded, currentUser),
                    GetBuild(103, BuildStatus.Succeeded, currentUser),
                    GetBuild(104, BuildStatus.Running, currentUser))));

            result.Add(new BuildDefinitionState("web", 
                new BuildBranchState(BuildBranchState.AllBranchesId,
                    GetBuild(100, BuildStatus.Succeeded, currentUser), 
                    GetBuild(101, BuildStatus.Succeeded, currentUser),
                    GetBuild(102, BuildStatus.Succeeded, currentUser),
                    GetBuild(103, BuildStatus.Succeeded, currentUser),
                    GetBuild(104, BuildStatus.Succeeded, currentUser))));

            result.Add(new BuildDefinitionState("nightly", 
                new BuildBranchState("master", 
                    GetBuild(100, BuildStatus.Succeeded, currentUser), 
                    GetBuild(101, BuildStatus.Succeeded, currentUser),
                    GetBuild(102, BuildStatus.Succeeded, currentUser),
                    GetBuild(103, BuildStatus.PartiallySucceeded, currentUser),
                    GetBuild(104, BuildStatus.PartiallySucceeded, currentUser))));

            // The only definition with several branches: a main line, a feature branch and a
            // pull-request merge branch that has just two builds.
            result.Add(new BuildDefinitionState("integration", new List<BuildBranchState>
            {
                new BuildBranchState("master", 
                    GetBuild(100, BuildStatus.Succeeded, currentUser), 
                    GetBuild(101, BuildStatus.Succeeded, currentUser),
                    GetBuild(102, BuildStatus.Failed, currentUser),
                    GetBuild(103, BuildStatus.PartiallySucceeded, currentUser),
                    GetBuild(104, BuildStatus.Succeeded, currentUser)),
                new BuildBranchState("origin/features/new-feature",
                    GetBuild(200, BuildStatus.Succeeded, currentUser),
                    GetBuild(201, BuildStatus.Succeeded, currentUser),
                    GetBuild(202, BuildStatus.Succeeded, currentUser),
                    GetBuild(203, BuildStatus.PartiallySucceeded, currentUser),
                    GetBuild(204, BuildStatus.PartiallySucceeded, currentUser)),
                new BuildBranchState("origin/pull/915/merge",
                    GetBuild(303, BuildStatus.PartiallySucceeded, currentUser),
                    GetBuild(304, BuildStatus.Succeeded, currentUser))
            }));


            // The last two builds belong to otherUser, so this definition mixes requesters.
            result.Add(new BuildDefinitionState("ext", 
                new BuildBranchState(BuildBranchState.AllBranchesId,
                    GetBuild(100, BuildStatus.PartiallySucceeded, currentUser), 
                    GetBuild(101, BuildStatus.Succeeded, currentUser),
                    GetBuild(102, BuildStatus.Succeeded, currentUser),
                    GetBuild(103, BuildStatus.PartiallySucceeded, otherUser),
                    GetBuild(104, BuildStatus.Failed, otherUser))));
            
            return result;
        }

        /// <summary>
        /// One query returning two bug items, both assigned to currentUser.
        /// </summary>
        private List<WorkItemQueryState> GetWorkItemQueryStates()
        {
            var result = new List<WorkItemQueryState>();
            result.Add(new WorkItemQueryState("mybugs", new List<WorkItemState>()
            {
                new WorkItemState("100", WorkItemType.Bug, null, currentUser, 100, "Settings page opens with delay", ""),
                new WorkItemState("101", WorkItemType.Bug, null, currentUser, 100, "Application shows an error 42", ""),
            }));
            return result;
        }

        /// <summary>
        /// Returns the fixed "weekly" definition followed by GeneratedReleaseCount random ones,
        /// each with five releases.
        /// </summary>
        private List<ReleaseDefinitionState> GetReleaseDefinitionStates()
        {
            var result = new List<ReleaseDefinitionState>();
            var noUsers = new List<User>();
            // Fixed releases four, three and two hours before startTime; the newest is still in
            // progress on Staging.
            result.Add(new ReleaseDefinitionState("weekly", new List<ReleaseState>()
            {
                new ReleaseState("100", "Release-100", GetDate(-4), GetDate(-4), null, null, new List<ReleaseEnvironmentState>()
                {
                    new ReleaseEnvironmentState("DEV", "Dev", ReleaseStatus.Succeeded, noUsers),
                    new ReleaseEnvironmentState("Production", "Production", ReleaseStatus.Succeeded, noUsers),
                }),
                new ReleaseState("101", "Release-101", GetDate(-3), GetDate(-3), null, null,new List<ReleaseEnvironmentState>()
                {
                    new ReleaseEnvironmentState("DEV", "Dev", ReleaseStatus.Succeeded, noUsers),
                    new ReleaseEnvironmentState("Production", "Production", ReleaseStatus.PartiallySucceeded, noUsers),
                }),
                new ReleaseState("102", "Release-102", GetDate(-2), GetDate(-2), null, null, new List<ReleaseEnvironmentState>()
                {
                    new ReleaseEnvironmentState("DEV", "Dev", ReleaseStatus.Succeeded, noUsers),
                    new ReleaseEnvironmentState("Staging", "Staging", ReleaseStatus.InProgress, noUsers),
                    new ReleaseEnvironmentState("Production", "Production", ReleaseStatus.Scheduled, noUsers),
                }),
            }));
            // A fixed seed gives the same sequence of draws, so the generated releases come out
            // the same each time this runs.
            var random = new Random(0);
            for (var i = 0; i < GeneratedReleaseCount; i++)
            {
                var releases = new List<ReleaseState>();
                for (var releaseNum = 1; releaseNum <= 5; releaseNum++)
                {
                    var environments = new List<ReleaseEnvironmentState>();
                    // The upper bound is exclusive, so each release gets 1 to 14 environments.
                    var environmentCount = random.Next(1, 15);
                    for (var envIndex = 0; envIndex < environmentCount; envIndex++)
                    {
                        // Draws an integer from 1 to 10 and casts it to ReleaseStatus, so which
                        // statuses appear depends on the enum's numeric values.
                        ReleaseStatus status = (ReleaseStatus)random.Next(1,11);
                        List<User> userRequiredForApproval = new List<User>();
                        // Only pending-approval environments name an approver, chosen evenly
                        // between currentUser and another user; other statuses get an empty list.
                        if (status == ReleaseStatus.PendingApproval)
                        {
                            if (random.Next(0, 2) == 0)
                            {
                                userRequiredForApproval.Add(currentUser);
                            }
                            else
                            {
                                userRequiredForApproval.Add(new User("jes", "Jeremiah Elon Smith"));
                            }
                        }
                        // Environment ids are the index as text, so they are unique only within
                        // one release.
                        environments.Add(new ReleaseEnvironmentState("" + envIndex, "ENV " + envIndex, status, userRequiredForApproval));
                    }
                    
                    User user = null;
                    // Draws 0, 1 or 2: 0 ties the release to currentUser, 1 to another user, and 2
                    // leaves it null.
                    var userInvolvedIndex = random.Next(0, 3);
                    if (userInvolvedIndex == 0)
                    {
                        user = currentUser;
                    }
                    else if (userInvolvedIndex == 1)
                    {
                        user = new User("jes", "Jeremiah Elon Smith");
                    }
                    // Release ids r-1 to r-5 repeat in every generated definition. Times are
                    // releaseNum - 10 hours from startTime, so release 1 is 9 hours back and
                    // release 5 is 5 hours back, all older than the weekly releases.
                    releases.Add(new ReleaseState("r-" + releaseNum, "Release-" + releaseNum, GetDate(releaseNum - 10), GetDate(releaseNum - 10), user, null, environments));
                }
                result.Add(new ReleaseDefinitionState("rd-" + i, releases));
            }
            
            return result;
        }

        /// <summary>
        /// Positive offsets would give times after startTime; every caller here passes negative
        /// ones.
        /// </summary>
        private DateTime GetDate(int hourOffset)
        {
            return startTime.AddHours(hourOffset);
        }

        public override async Task VerifyConnectionSettings(Jalrivan.Entities.Connector.V1.TfsConnectionSettings settings)
        {
        }

        public override void SetConnectionSettings(Jalrivan.Entities.Connector.V1.TfsConnectionSettings settings)
        {
        }

        /// <summary>
        /// Always the fixed user set in the constructor; GetMetadata reports the same user.
        /// </summary>
        public override async Task<User> GetCurrentUser()
        {
            return currentUser;
        }

        /// <summary>
        /// The body is empty, so queuing adds no build and the build lists never change.
        /// </summary>
        public override async Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null)
        {
        }

        public override string DisplayName => "Demo";
        public override async Task<ServerConnectionInfo> GetServerConnectionInfo()
        {
            return new ServerConnectionInfo()
            {
                ServerType = "demo",
            };
        }

        /// <summary>
        /// Creates a build whose times derive from its number, so higher numbers start later.
        /// </summary>
        private BuildState GetBuild(int id, BuildStatus status, User user)
        {
            // Finished builds are placed on a timeline that begins one day before startTime.
            var baseTime = startTime.Subtract(TimeSpan.FromDays(1));
            
            // A running build started one minute before startTime and has no finish time; its
            // number does not affect it.
            if (status == BuildStatus.Running)
            {
                return new BuildState("" + id, status, startTime.Subtract(TimeSpan.FromMinutes(1)), null, user, false, "");
            }
            // Start is 2 × id minutes after baseTime and finish 3 minutes later. Build 100 runs
            // from minute 200 to 203 and build 304 from 608 to 611, all well before startTime.
            return new BuildState("" + id, status, baseTime.Add(TimeSpan.FromMinutes(id*2)), baseTime.Add(TimeSpan.FromMinutes(id*2 + 3)), user, false, "");
        }
    }
}
