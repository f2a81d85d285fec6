// Stand-in for a program file of the released program, at the package's top level.
