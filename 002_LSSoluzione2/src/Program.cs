/*
 * Runs 50 writer and 50 reader tasks over a shared integer, guarding it with a writer-preferring
 * readers-writers scheme built from SemaphoreSlim. Readers must pass semLettura, which the first
 * queued writer holds, so new readers stall while writers wait; sincro keeps writers apart from
 * each other and from the reader group.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LS_Soluzione2 {
    class Program {
        private const int MaxProcessi = 100;

        // Variabili di sincronizzazione
        private static SemaphoreSlim semLettura = new SemaphoreSlim(1);
        private static SemaphoreSlim mutexL = new SemaphoreSlim(1);
        private static SemaphoreSlim mutexS = new SemaphoreSlim(1);
        private static SemaphoreSlim sincro = new SemaphoreSlim(1);
        private static int numLettori = 0;
        private static int numScrittori = 0;
        private static int buffer = 100;

        private const int RitardoLettura = 10;
        private const int RitardoScrittura = 20;

        static void InizioLettura() {
            // Entering through semLettura lets a waiting writer that holds it stop new readers
            // here.
            semLettura.Wait();
            mutexL.Wait();
            numLettori++;
            // Only the first reader takes sincro for the whole group: with readers going 0→1→2,
            // just the 0→1 step blocks on it.
            if(numLettori == 1)
                sincro.Wait();
            mutexL.Release();
            semLettura.Release();
        }

        static void FineLettura() {
            mutexL.Wait();
            numLettori--;
            // The last reader out hands sincro back, letting a writer proceed.
            if(numLettori == 0)
                sincro.Release();
            mutexL.Release();
        }

        static void InizioScrittura() {
            mutexS.Wait();
            numScrittori++;
            // The first queued writer closes semLettura; it reopens only when numScrittori drops
            // back to zero.
            if(numScrittori == 1)
                semLettura.Wait();
            mutexS.Release();
            // Taken after mutexS is released so later writers can still register while this one
            // waits.
            sincro.Wait();
        }

        static void FineScrittura() {
            sincro.Release();
            mutexS.Wait();
            numScrittori--;
            if(numScrittori == 0)
                semLettura.Release();
            mutexS.Release();
        }

        static void Leggi(int idLettore) {
            InizioLettura();

            int val;
            Thread.Sleep(RitardoLettura);
            val = buffer;
            Console.WriteLine("Il lettore n. {0} ha letto il buffer. Valore rilevato: {1}", idLettore, val);

            FineLettura();
        }

        static void Scrivi(int idScrittore) {
            InizioScrittura();

            int val;
            Thread.Sleep(RitardoScrittura);
            // This read-modify-write relies on sincro to exclude other writers and readers.
            val = buffer;
            val++;
            buffer = val;
            Console.WriteLine("Lo scrittore n. {0} ha modificato il buffer. Nuovo valore: {1}", idScrittore, val);

            FineScrittura();
        }

        static void Main(string[] args) {
            List<Task> tasks = new List<Task>();
            for(int i = 1; i <= 50; i++) {
                // A per-iteration copy gives each lambda its own id.
                int id = i;
                tasks.Add(Task.Factory.StartNew(() => Scrivi(id), TaskCreationOptions.LongRunning));
                tasks.Add(Task.Factory.StartNew(() => Leggi(id), TaskCreationOptions.LongRunning));
            }
            Task.WaitAll(tasks.ToArray());
        }
    }
}
