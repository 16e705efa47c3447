using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LS_ReaderWriterLockSlim
{
    /// <summary>
    /// Twenty-five reader tasks and three writer tasks share one counter. The counter starts at 100
    /// and ends at 103 once every writer has run.
    /// </summary>
    class Program
    {
        private const int MaxProcessi = 50;
        private const int RitardoLettura = 5;
        private const int RitardoScrittura = 10;

        // Lock per gestire la sincronizzazione dei threads
        private static ReaderWriterLockSlim rwlock = new ReaderWriterLockSlim();
        // Buffer condiviso. Inizialmente impostato a 100.
        private static int buffer = 100;

        // Lettore
        private static void Leggi(int idLettore)
        {
            // Setto la sezione critica in lettura
            rwlock.EnterReadLock();
            try
            {
                // Il lettore lavora sulla sezione critica
                Thread.Sleep(RitardoLettura);
                // Readers may hold the lock together, so each sees 100 to 103 depending on how
                // many writers have finished.
                int val = buffer;
                Console.WriteLine("Il lettore n. {0} ha letto il buffer. Valore rilevato: {1}", idLettore, val);
            }
            finally
            {
                // esce dalla sezione critica
                rwlock.ExitReadLock();
            }
        }

        // Scrittore
        private static void Scrivi(int idScrittore)
        {
            // E' stata definita una sezione critica in scrittura
            rwlock.EnterWriteLock();
            try
            {
                // The delay is spent inside the exclusive lock, so during these 10 ms no reader or
                // other writer can enter.
                Thread.Sleep(RitardoScrittura);
                // The read, increment and store all happen under the write lock, so no increment
                // is lost between concurrent writers.
                int val = buffer;   // val diventerà la modifica del buffer

                // l'operazione di scrittura deve essere atomica
                val++;
                buffer = val;

                Console.WriteLine("Lo scrittore n. {0} ha modificato il buffer. Nuovo valore: {1}", idScrittore, val);
            }
            finally
            {
                // Esce dalla sezione critica
                rwlock.ExitWriteLock();
            }
        }

        // Main
        static void Main(string[] args)
        {
            // Collezione di task
            List<Task> tasks = new List<Task>();
            // Avvia un task per eseguire il metodo Leggi
            for (int i = 1; i <= 25; i++)
            {
                int id = i; // Necessario: la variabile del ciclo non va catturata dalla lambda
                tasks.Add(Task.Factory.StartNew(
                    // Questa espressione Lambda esegue la routine Leggi, passando id come parametro
                    () => Leggi(id), TaskCreationOptions.LongRunning));

                // Avvia un task per eseguire il metodo Scrivi. Un threads ogni dieci eseguirà una scrittura
                if (((id - 1) % 10) == 0)
                   tasks.Add(Task.Factory.StartNew(
                       // Questa espressione Lambda esegue la routine Scrivi, passando id come parametro
                       () => Scrivi(id), TaskCreationOptions.LongRunning));
            }

            // Attende che tutti i task siano terminati
            Task.WaitAll(tasks.ToArray());
        }
    }
}
