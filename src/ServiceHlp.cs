/*
 * Resolves a service from an object: an IServiceProvider is asked first, and if it gives nothing
 * the object itself is used.
 */
using System;

namespace MasterOpc.Processing
{
	public class ServiceHlp
	{
		public static object GetService (object obj, Type serviceType)
		{
			System.IServiceProvider provider = obj as System.IServiceProvider;
			if (provider != null)
			{
				object res = provider.GetService (serviceType);
				if (res != null)
					return res;
			}
			// GetService then requires obj itself to be of serviceType and throws
			// InvalidCastException for null or a mismatch.
			if (obj == null)
				throw new InvalidCastException (string.Format ("Не получилось преобразовать к типу '{0}' пустую ссылку", serviceType.FullName));

			if (!serviceType.IsAssignableFrom (obj.GetType()))
				throw new InvalidCastException (string.Format ("Не получилось преобразовать к типу '{0}' тип '{1}'", serviceType.FullName, obj.GetType().FullName));
			return obj;
		}

		public static object FindService (object obj, Type serviceType)
		{
			System.IServiceProvider provider = obj as System.IServiceProvider;
			if (provider != null)
			{
				object res = provider.GetService (serviceType);
				if (res != null)
					return res;
			}
			// FindService skips that check and returns obj unchanged, so the generic form's 'as T'
			// gives null on a mismatch.
			return obj;
		}
		
		public static T FindService <T>(object obj) where T: class
		{
			return FindService(obj, typeof(T)) as T;
		}
	}
}
