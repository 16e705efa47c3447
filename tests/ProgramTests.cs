using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The console and the programs' static fields are one for the whole process: the tests stay in
// this one class, so xunit runs them one after another.
public class ProgramTests
{
    // Runs the program's real Main with the console captured; returns each printed line's kind,
    // id and value.
    static (bool Scrittore, int Id, int Valore)[] Run(string assemblyName)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assembly.Load(assemblyName).EntryPoint!.Invoke(null, new object[] { Array.Empty<string>() });
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line =>
        {
            var m = Regex.Match(line, @"^(Il lettore|Lo scrittore) n\. (\d+) ha .*: (\d+)\r?$");
            Assert.True(m.Success, line);
            return (m.Groups[1].Value == "Lo scrittore", int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        }).ToArray();
    }

    static void CheckMain(string assemblyName, int readers, int[] writerIds)
    {
        var lines = Run(assemblyName);
        var readLines = lines.Where(l => !l.Scrittore).ToArray();
        var writeLines = lines.Where(l => l.Scrittore).ToArray();
        Assert.Equal(Enumerable.Range(1, readers), readLines.Select(l => l.Id).Order());
        Assert.Equal(writerIds, writeLines.Select(l => l.Id).Order());
        Assert.Equal(Enumerable.Range(101, writerIds.Length), writeLines.Select(l => l.Valore));
        Assert.All(readLines, l => Assert.InRange(l.Valore, 100, 100 + writerIds.Length));
    }

    [Fact]
    public void ReaderWriterLockSlimMainRuns25ReadersAnd3Writers() =>
        CheckMain("LSReaderWriterLockSlim", 25, new[] { 1, 11, 21 });

    [Fact]
    public void Soluzione2MainRuns50ReadersAnd50WritersLosingNoIncrement() =>
        CheckMain("LSSoluzione2", 50, Enumerable.Range(1, 50).ToArray());

    [Fact]
    public async Task Soluzione2WriterWaitsForReaderInsideAndGoesBeforeLaterReader()
    {
        var program = Assembly.Load("LSSoluzione2").EntryPoint!.DeclaringType!;
        const BindingFlags Statico = BindingFlags.NonPublic | BindingFlags.Static;
        Action Metodo(string name) => program.GetMethod(name, Statico)!.CreateDelegate<Action>();
        SemaphoreSlim Semaforo(string name) => (SemaphoreSlim)program.GetField(name, Statico)!.GetValue(null)!;
        Task Avvia(Action a) => Task.Factory.StartNew(a, TaskCreationOptions.LongRunning);
        var log = new ConcurrentQueue<string>();

        Metodo("InizioLettura")();
        var scrittore = Avvia(() =>
        {
            Metodo("InizioScrittura")();
            log.Enqueue("scrittore dentro");
            log.Enqueue("scrittore fuori");
            Metodo("FineScrittura")();
        });
        // The writer has registered once it holds semLettura, closing it to new readers.
        Assert.True(SpinWait.SpinUntil(() => Semaforo("semLettura").CurrentCount == 0, 10000));
        var lettore = Avvia(() =>
        {
            Metodo("InizioLettura")();
            log.Enqueue("lettore dentro");
            Metodo("FineLettura")();
        });
        // Gives the writer and the later reader time to get in too early, were the rule broken.
        Thread.Sleep(200);
        log.Enqueue("primo lettore fuori");
        Metodo("FineLettura")();

        await Task.WhenAll(scrittore, lettore).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new[] { "primo lettore fuori", "scrittore dentro", "scrittore fuori", "lettore dentro" }, log);
        Assert.All(new[] { "semLettura", "mutexL", "mutexS", "sincro" }, s => Assert.Equal(1, Semaforo(s).CurrentCount));
    }
}
