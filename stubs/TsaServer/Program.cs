/*
 * Stands in for the timestamp server (TSA) that XadesSigned calls, which cannot be had here. Listens on
 * http://127.0.0.1:PORT/ (port from the first argument, default 8319), makes its own self-signed TSA key and
 * certificate at start, and answers each POSTed RFC 3161 TimeStampReq with a signed TimeStampResp for the request's
 * hash, using BouncyCastle's TSP generators.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace TsaServer
{
    /// <summary>
    /// Builds the TSA key, certificate and BouncyCastle token and response generators once in Main,
    /// then hands each HTTP request to a pool thread. Answer takes a lock on the one shared
    /// response generator and numbers tokens from a static counter. It turns an unparsable request
    /// into a rejection response with badDataFormat rather than an HTTP error, and closes every
    /// response in its finally block.
    /// </summary>
    public static class Program
    {
        private static long serial;

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8319;
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keys = keyGen.GenerateKeyPair();

            X509Name name = new X509Name("CN=Test TSA 127.0.0.1, O=EInvoice test");
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(5));
            certGen.SetPublicKey(keys.Public);
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            X509Certificate cert = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private, random));

            TimeStampTokenGenerator tokenGen = new TimeStampTokenGenerator(keys.Private, cert, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1.1");
            tokenGen.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new ArrayList { cert })));
            TimeStampResponseGenerator responseGen = new TimeStampResponseGenerator(tokenGen, TspAlgorithms.Allowed);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("TSA listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context, responseGen));
            }
        }

        private static void Answer(HttpListenerContext context, TimeStampResponseGenerator responseGen)
        {
            try
            {
                if (context.Request.HttpMethod != "POST")
                {
                    context.Response.StatusCode = 405;
                    return;
                }
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                TimeStampResponse response;
                try
                {
                    TimeStampRequest request = new TimeStampRequest(body.ToArray());
                    lock (responseGen)
                        response = responseGen.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow);
                }
                catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is TspException)
                {
                    lock (responseGen)
                        response = responseGen.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat, ex.Message);
                }
                byte[] reply = response.GetEncoded();
                context.Response.ContentType = "application/timestamp-reply";
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                Console.WriteLine("Answered status " + response.Status);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Request failed: " + ex.Message);
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
