/*
 * Checks that FileLogService.LogHotkey appends one line to FrameTuning_Debug.log beside the test
 * binaries, with timestamp, padded level, thread tag, component and details.
 */
using System;
using System.IO;
using System.Linq;
using FrameTuning.Services;
using Xunit;

namespace FrameTuning.Tests
{
    public class FileLogServiceTests
    {
        [Fact]
        public void LogHotkey_AppendsEntryWithLevelComponentAndDetails()
        {
            // A fresh GUID makes the written line unique, so Single finds it even if earlier runs
            // left lines in the log.
            string marker = Guid.NewGuid().ToString("N");

            FileLogService.LogHotkey("注册成功", "Ctrl+Alt+N", marker);

            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrameTuning_Debug.log");
            string line = File.ReadAllLines(logPath).Single(l => l.Contains(marker));
            Assert.Matches(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}\] \[HOTKEY \] \[T\d{3,}\] \[GlobalHotkey\] 注册成功 - 热键: Ctrl\+Alt\+N \| " + marker + "$", line);
        }
    }
}
