#!/bin/sh
# Stand-in dell'app Evremex WinCleaner, che non fa parte di questo progetto: e' cio' che un
# pacchetto di prova contiene. Resta in esecuzione finche' non viene chiusa.
echo "Evremex WinCleaner (stand-in) in esecuzione"
while :
do
    sleep 1
done
