' Stand-in for the released program's starter script; the updater starts it through wscript.exe after the copy.
