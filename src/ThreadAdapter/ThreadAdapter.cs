using System;
using System.Threading;
using System.Windows.Forms;

using AlvaVio.MasterOpc.Common;
using MasterOpc;
using SoftTech.Diagnostics;

namespace MasterOpc.Processing.ThreadAdapter
{
	/// <summary>
	/// Зарезервировано для возможности динамической подстановки функций потока
	/// для всех объектов в домене.
	/// </summary>
	public class ThreadAdapter
	{
		public delegate IDriverFactory CreateDriverFactoryHandler();
		
		class RunContext
		{
			public RunContext(CreateDriverFactoryHandler factoryCreator)
			{
				this.factoryCreator = factoryCreator;
			}
			
			CreateDriverFactoryHandler factoryCreator;
			
			public Exception Exception;
			public bool IsStarted;
			IProxy toolkitProxy = ThreadProxy.Create();

			public IDriverFactory Factory;

			// эта функция выступает в качестве делегата для запуска потока
			// она запускается в потоке и создает там драйвер
			// и все пр.процедуры обработки вызовов к драйверу
			public void DriverThread()
			{
				try
				{
					// Создадим очередь и т.п. Инициализируем адаптер.
					Application.DoEvents();
					IProxy driverProxy = ThreadProxy.Create();
					ThreadContext context = new ThreadContext(toolkitProxy, driverProxy);
					IDriverFactory innerFactory = factoryCreator();
					Factory = new ThreadDriverFactory(context, innerFactory);	// создание драйвера в потоке ...
					// Wrap polls IsStarted and Exception under a lock on this same object, so each
					// is written under that lock.
					lock (this)
					{
						// сообщим системе о возможности подсоединения адаптера.
						IsStarted = true; 
					}
				}
				catch (Exception exception)
				{
					lock (this)
					{
						Exception = exception;
						// On failure the thread ends; Wrap sees it is no longer alive and rethrows
						// the stored exception.
						return;
					}
				}

				// Сам поток.
				while (true)
				{
					try
					{
						Application.DoEvents(); // Вызовы связанные с сообщениями.
					}
					catch (Exception exception)
					{
						TraceHlp.WriteException(exception);
					}
					// Each pass pumps window messages, then runs queued delegates, then blocks
					// until the next message or call arrives.
					ThreadProxy.ProcessThisInvokes(true);	// делегаты ...
					ThreadProxy.MsgWait();
				}
			}
		}

		// метод вызывается в основном потоке приложения
		// создает IDriverFactory
		public static IDriverFactory Wrap(CreateDriverFactoryHandler factoryCreator)
		{
			RunContext context = new RunContext(factoryCreator);
			Thread thread = new Thread(context.DriverThread);
			// A background thread, so the endless pump loop does not keep the process alive.
			thread.IsBackground = true;
			thread.Name = "DriverThread";
			thread.Start();

			// Blocks the caller until the driver thread has either built its factory or died.
			while (true)
			{
				lock (context)
				{
					// The alive check comes before IsStarted, so a thread that failed is never
					// taken as started.
					if (!thread.IsAlive)
					{
						if (context.Exception != null) throw context.Exception;
						throw new Exception("Неизвестная ошибка во время запуска потока для драйвера");
					}
					if (context.IsStarted) break;
				}
				Thread.Sleep(1);	// Отдадим выполнение другим потокам
			}
			// Если мы здесь, значит интерфейс построен. Адаптер созданим, поток запущен.
			return context.Factory;
		}
	}
}
