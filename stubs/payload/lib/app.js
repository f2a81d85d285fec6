// Stand-in for a program file of the released program, in a subfolder.
