/*
 * Declares a provider that supplies an IWorker through GetWorker.
 */
using System.ServiceProcess;

internal interface IProvider
{
    IWorker GetWorker();
}
