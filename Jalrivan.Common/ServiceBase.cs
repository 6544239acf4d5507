namespace Jalrivan.Common
{
    public interface IService
    {
        void Start();
        void Stop();
    }

    public abstract class ServiceBase : IService
    {
        public void Start()
        {
            DoStart();
        }

        public void Stop()
        {
            DoStop();
        }

        protected abstract void DoStart();

        protected abstract void DoStop();
    }
}
