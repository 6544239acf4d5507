namespace Web.Services.Jenkins.Entities
{
    public class Pair<TJob, TBuild>
    {
        public Pair(TJob job, TBuild build)
        {
            Job = job;
            Build = build;
        }

        public TJob Job { get; }

        public TBuild Build { get; }
    }
}
