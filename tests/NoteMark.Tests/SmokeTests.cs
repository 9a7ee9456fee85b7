using System;
using Xunit;
public class SmokeTests { [Fact] public void Runs() { TestEnv.Init(); Assert.StartsWith(TestEnv.Root, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)); } }
