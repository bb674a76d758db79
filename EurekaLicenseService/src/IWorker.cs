/*
 * Declares IRefreshable with a single Refresh method, and IWorker, which exposes running state, a
 * result object and Start.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceProcess;
using System.ServiceModel.Description;
using EurekaWcfServiceLibrary;
using EurekaLicenseLibrary;

interface IRefreshable
{
    void Refresh();
}
interface IWorker
{
    bool IsRunning();
    Object GetResult();
    void Start();
}
