/*
 * Checks the TLS certificates of a list of hosts and reports one child result per host. For each
 * host, Execute calls ValidateCertificate, which first confirms through DNS, with retries, that an
 * A record exists. It then performs a TLS handshake that must pass standard chain and name
 * validation, and finally compares the certificate's expiry with an optional threshold in days.
 * The first failing step decides the ValidationResult, whose name is appended to the host's label,
 * and the task fails if any host fails.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using QuaraNo.Common.IO;
using QuaraNo.Common.TaskRunner.Common;

namespace QuaraNo.Common.TaskRunner.Tasks
{
    public class CertificateTask : ITaskRunnerTask
    {
        public List<string> Hosts { get; set; }
        /// <summary>
        /// Defaults to 443 wherever it is used.
        /// </summary>
        public int? Port { get; set; }
        /// <summary>
        /// Number of days before expiry from which a certificate that is still valid is already
        /// reported as failing; null skips that check.
        /// </summary>
        public int? Threshold { get; set; }
        public virtual ILogger Logger { get; set; }

        public virtual TaskResultModel<string> Execute(RunnerTask task, TaskRunnerEnvironment environment)
        {
            if (environment == null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            var result = new TaskResultModel<string>
            {
                Reporting = task.Reporting ?? Reporting.Recursive,
                Label = task.Name ?? "Certificate validation"
            };

            var failed = false;
            // Stop if environment cancels 
            foreach (var host in this.Hosts)
            {
                // Cancellation is checked only between hosts, so a host whose check has started
                // finishes first.
                if (environment.CancellationToken?.IsCancellationRequested == true)
                {
                    break;
                }

                // MinValue marks an unknown expiry; the label shows the date only when
                // ValidateCertificate set it, formatted yyyy-MM-dd.
                var dateExpire = DateTime.MinValue;
                var validationResult = this.ValidateCertificate(host, this.Port ?? 443, this.Threshold, ref dateExpire);
                var childResult = new TaskResultModel<string>
                {
                    Label = $"{host}:{this.Port ?? 443}" + (dateExpire == DateTime.MinValue ? "" : $" ({dateExpire:yyyy-MM-dd})"),
                };
                if (validationResult == ValidationResult.OK)
                {
                    childResult.Succes = true;
                }
                else
                {
                    childResult.Label += $" ({validationResult})";
                    childResult.Succes = false;
                    failed = true;
                }

                // The environment's reporting takes precedence over the task's. Any mode other
                // than Recursive or True leaves the host out of Results.
                var reporting = environment.Reporting ?? task.Reporting.GetValueOrDefault();
                switch (reporting)
                {
                    case Reporting.Recursive:
                    case Reporting.True:
                        childResult.Reporting = Reporting.True;
                        result.Results ??= [];
                        result.Results.Add(childResult);
                        break;
                    default:
                        break;
                }
            }

            // Every host checked decides, whether or not reporting keeps its result.
            result.Succes = !failed;
            return result;
        }

        /// <summary>
        /// On failure, the value's name is appended to the host's label.
        /// </summary>
        public enum ValidationResult
        { 
            OK,
            LookupFailed,
            CertificateExpired,
            CertificateAuthenticationFailed,
            CertificateNotBefore,
            CertificateExpireNotSet,
            CertificateThresholdExpired
        }

        /// <summary>
        /// Checks run in the order DNS, then handshake and validity window, then threshold, and the
        /// first failure is returned. dateExpire is written only once the handshake and validity
        /// checks pass, so an expired certificate gets no date in the label.
        /// </summary>
        public virtual ValidationResult ValidateCertificate(string hostname, int port, int? threshold, ref DateTime dateExpire)
        {
            if (!this.ValidateDnsExists(ref hostname))
            {
                return ValidationResult.LookupFailed;
            }

            var validationResult = this.ValidateOnlineCertificate(hostname, port);
            if (!validationResult.Valid)
            {
                return validationResult.Error;
            }

            if (validationResult.ExpireDate is { } dateExpireValue)
            {
                dateExpire = dateExpireValue;
            }

            if (threshold is { } thresholdValue)
            {
                if (validationResult.ExpireDate is null)
                {
                    return ValidationResult.CertificateExpireNotSet;
                }
                // Check if threshold is set and the certificate is expired
                if (DateTime.Now > validationResult.ExpireDate.Value.AddDays(-1 * thresholdValue))
                {
                    return ValidationResult.CertificateThresholdExpired;
                }
            }
            return ValidationResult.OK;
        }

        // Function to check dns repeatedly
        public virtual bool ValidateDnsExists(ref string hostname)
        {
            // Only exceptions are retried: up to five attempts with 250 ms pauses between them. A
            // response that arrives with an error returns false at once.
            var maxTries = 5;
            while (true)
            {
                try
                {
                    var options = new DnsClient.LookupClientOptions();
                    options.UseCache = true;
                    var client = new DnsClient.LookupClient(options);

                    var result = client.Query(hostname, DnsClient.QueryType.A, DnsClient.QueryClass.IN);
                    return !result.HasError;
                }
                catch (Exception ex)
                {
                    this.Logger?.LogError(ex, ex.Message);
                    maxTries--;
                    if (maxTries > 0)
                    {
                        // Wait for a short time before trying again
                        Thread.Sleep(250);
                        continue;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Any exception, including a refused connection or a handshake rejected by the callback,
        /// maps to CertificateAuthenticationFailed. The one-second timeouts apply to stream reads
        /// and writes, not to Connect.
        /// </summary>
        public (bool Valid, ValidationResult Error, DateTime? ExpireDate) ValidateOnlineCertificate(string hostname, int port = 443)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(hostname, port);

                using var sslStream = new SslStream(client.GetStream(), false, ValidateServerCertificate);
                sslStream.ReadTimeout = 1000;
                sslStream.WriteTimeout = 1000;
                sslStream.AuthenticateAsClient(hostname);

                var certificate = new X509Certificate2(sslStream.RemoteCertificate);
                // NotAfter and NotBefore are local times, which matches DateTime.Now.
                if (DateTime.Now > certificate.NotAfter)
                {
                    return (false, ValidationResult.CertificateExpired, certificate.NotAfter);
                }
                if (DateTime.Now < certificate.NotBefore)
                {
                    return (false, ValidationResult.CertificateNotBefore, null);
                }
                return (true, ValidationResult.OK, certificate.NotAfter);
            }
            catch (Exception ex)
            {
                this.Logger?.LogError(ex, ex.Message);
                return (false, ValidationResult.CertificateAuthenticationFailed, null);
            }
        }

        private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
        {
            // Any policy error, such as a name mismatch or an untrusted chain, rejects the
            // certificate, which makes AuthenticateAsClient throw.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
