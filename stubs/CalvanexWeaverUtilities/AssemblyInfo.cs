// Stand-in for the CalvanexWeaverUtilities assembly, written for this project from its callers: Program.Main only loads it, so it holds no type.
