/*
 * Logs wheel-speed diagnostics to one CSV. RecordCanFeedback only formats a line into a concurrent
 * queue, while RecordSnapshot writes eight command/actual/steer rows and then Flush drains the
 * queued CAN lines into the same file. The StreamWriter is touched only by Start, RecordSnapshot
 * and Stop. Start must come before any record call writes, and the volatile flag gates both record
 * paths.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace MedullaAdapter
{
    // 轮速诊断日志：CAN回调线程只入队，扫描线程写文件（CSV：时间,来源,轮,下发速度m/s,实际速度m/s,rpm,舵角deg）
    public class WheelSpeedDiagnosticLogger
    {
        private readonly ConcurrentQueue<string> _canLines = new ConcurrentQueue<string>();
        private StreamWriter _writer;
        private volatile bool _running;

        public bool IsRunning => _running;
        public string SnapshotLogPath { get; private set; }

        public void Start(string fullDirectory, int carNum)
        {
            Directory.CreateDirectory(fullDirectory);
            SnapshotLogPath = Path.Combine(fullDirectory, $"wheel-speed-car{carNum}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
            // Append mode: a restart within the same second reuses the file and adds a second
            // header row.
            _writer = new StreamWriter(SnapshotLogPath, true);
            _writer.WriteLine("time,source,wheel,command_mps,actual_mps,rpm,steer_deg");
            // Discards lines left over from an earlier run so they don't appear under this header.
            while (_canLines.TryDequeue(out _)) { }
            _running = true;
        }

        public void Stop()
        {
            // Cleared before the final drain so the record methods stop adding rows.
            _running = false;
            Flush();
            _writer.Dispose();
            _writer = null;
        }

        // CAN回调线程调用，不阻塞
        public void RecordCanFeedback(int canId, string wheelTag, float rpm, float mps)
        {
            if (!_running) return;
            // CAN rows leave the command and steer columns empty, and the id takes three hex
            // digits, e.g. 0x181 gives "can 0x181".
            _canLines.Enqueue($"{DateTime.Now:HH:mm:ss.fff},can 0x{canId:X3},{wheelTag},,{mps:0.0000},{rpm:0.00},");
        }

        // 每个扫描周期：下发速度与反馈速度、舵角对照
        public void RecordSnapshot(DiverCartDefinition cart)
        {
            if (!_running) return;
            string time = DateTime.Now.ToString("HH:mm:ss.fff");
            // Both wheels of a module log that module's steer angle, e.g. LFL and LFR both use
            // ActualThLeftFront.
            Write(time, "LFL", cart.SpeedLFL, cart.ActualSpeedLeftFrontLeft, cart.ActualThLeftFront);
            Write(time, "LFR", cart.SpeedLFR, cart.ActualSpeedLeftFrontRight, cart.ActualThLeftFront);
            Write(time, "RFL", cart.SpeedRFL, cart.ActualSpeedRightFrontLeft, cart.ActualThRightFront);
            Write(time, "RFR", cart.SpeedRFR, cart.ActualSpeedRightFrontRight, cart.ActualThRightFront);
            Write(time, "LRL", cart.SpeedLRL, cart.ActualSpeedLeftRearLeft, cart.ActualThLeftRear);
            Write(time, "LRR", cart.SpeedLRR, cart.ActualSpeedLeftRearRight, cart.ActualThLeftRear);
            Write(time, "RRL", cart.SpeedRRL, cart.ActualSpeedRightRearLeft, cart.ActualThRightRear);
            Write(time, "RRR", cart.SpeedRRR, cart.ActualSpeedRightRearRight, cart.ActualThRightRear);
            Flush();
        }

        private void Write(string time, string wheel, float command, float actual, float steer)
        {
            // Snapshot rows leave the rpm column empty.
            _writer.WriteLine($"{time},snapshot,{wheel},{command:0.0000},{actual:0.0000},,{steer:0.00}");
        }

        private void Flush()
        {
            while (_canLines.TryDequeue(out string line)) _writer.WriteLine(line);
            _writer.Flush();
        }
    }
}
