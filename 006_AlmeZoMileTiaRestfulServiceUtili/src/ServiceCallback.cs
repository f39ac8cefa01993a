/*
 * Ties a service ID to its manager so that a service reporting completion through done has its
 * result recorded under that ID.
 */
namespace AlmeZo.MileTia.RestfulServiceUtility
{
	public class ServiceCallback<T>
		where T:TaggableLog
    {
		private int serviceID;
		private ServiceManager<T> manager; 
		private IService<T> service;
		public ServiceCallback (int serviceID, ServiceManager<T> manager, IService<T> service)
        {
			this.ServiceID = serviceID;
			this.Manager = manager;
			this.Service = service;
		}
		/// <summary>
		/// Counter calls this when its threshold is reached. serviceDone adds the result with
		/// Dictionary.Add, which throws if the same ID reports twice before reset.
		/// </summary>
		public void done(QueryResult result)
		{
			Manager.serviceDone(ServiceID, result);
		}

		public int ServiceID {
			get {
				return serviceID;
			}
			set {
				serviceID = value;
			}
		}

		public ServiceManager<T> Manager {
			get {
				return manager;
			}
			set {
				manager = value;
			}
		}

		public IService<T> Service {
			get {
				return service;
			}
			set {
				service = value;
			}
		}

	}
}
