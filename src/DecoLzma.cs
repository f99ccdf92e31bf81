/*
 * Decodes a raw LZMA stream read from a Stream. The stream holds a properties byte, a four-byte
 * little-endian dictionary size, an eight-byte length, and then range-coded data. The dictionary
 * array doubles as a circular output window. Decoded bytes go to the output callback in slices:
 * when the window wraps, every megabyte, and once at the end. Decomprimi sets up the window and
 * the range coder, then drives Bit, Albero, AlberoRovescio, Diretti and Lunghezze, which all share
 * range and code and refill from Leggi's 64 KiB buffer.
 */
using System;
using System.IO;

// Decodifica LZMA in puro C#, restituita un blocco alla volta
// per non accumulare tutto il file decompresso in memoria.
internal sealed class DecoLzma
{
    private readonly Stream ingresso;
    /// <summary>
    /// Receives (array, offset, count) slices of the live window array, which later bytes
    /// overwrite, so each slice must be consumed before the callback returns.
    /// </summary>
    private readonly Action<byte[], int, int> uscita;

    // i byte del decoder si leggono a blocchi, non uno per volta
    private readonly byte[] letti = new byte[65536];
    /// <summary>
    /// lettiPos is the next unread index and lettiLung the number of valid bytes; when they are
    /// equal the buffer is empty.
    /// </summary>
    private int lettiPos;
    private int lettiLung;

    public DecoLzma(Stream ingresso, Action<byte[], int, int> uscita)
    {
        this.ingresso = ingresso;
        this.uscita = uscita;
    }

    private byte Leggi()
    {
        // A Read returning zero here means the input ended in the middle of the stream.
        if (lettiPos == lettiLung)
        {
            lettiLung = ingresso.Read(letti, 0, letti.Length);
            lettiPos = 0;
            if (lettiLung <= 0)
            {
                throw new EndOfStreamException("pacchetto troncato");
            }
        }
        return letti[lettiPos++];
    }

    // Finestra circolare del dizionario.
    private byte[] finestra;
    /// <summary>
    /// dim is the window size, pos is the next write index in 0..dim-1, consegnato marks where
    /// undelivered bytes start, and totale counts every byte output, which drives position contexts
    /// and distance checks.
    /// </summary>
    private uint dim;
    private uint pos;
    private uint consegnato;
    private ulong totale;

    /// <summary>
    /// range is the width of the coder interval and code is the offset inside it; after each bit,
    /// range is kept at 2^24 or more by shifting in a byte.
    /// </summary>
    private uint range;
    private uint code;

    private static ushort[] Nuove(int n)
    {
        ushort[] a = new ushort[n];
        for (int i = 0; i < n; i++)
        {
            // 1024 is half of the 2048 scale used by Bit, so both bit values start equally likely.
            a[i] = 1024;
        }
        return a;
    }

    // Un bit decodificato, con probabilita' adattativa del contesto.
    public uint Bit(ushort[] p, int i)
    {
        uint probaz = p[i];
        // Splits range in proportion probaz/2048. For example, range 0xFFFFFFFF and probaz 1024
        // give 0x1FFFFF*1024 = 0x7FFFFC00, about half.
        uint limite = (range >> 11) * probaz;
        uint bit;
        if (code < limite)
        {
            range = limite;
            p[i] = (ushort)(probaz + ((2048 - probaz) >> 5));
            bit = 0;
        }
        else
        {
            range -= limite;
            code -= limite;
            p[i] = (ushort)(probaz - (probaz >> 5));
            bit = 1;
        }
        if (range < (1 << 24))
        {
            range <<= 8;
            code = (code << 8) | Leggi();
        }
        return bit;
    }

    /// <summary>
    /// Reads n bits of fixed probability 1/2, most significant first. Each bit halves range; t is 1
    /// when code is below range, which leaves code unchanged and yields 0, and otherwise range is
    /// subtracted and the bit is 1.
    /// </summary>
    private uint Diretti(int n)
    {
        uint r = 0;
        while (n-- > 0)
        {
            range >>= 1;
            uint t = (code - range) >> 31;
            code -= range & (t - 1);
            r = (r << 1) | (1 - t);
            if (range < (1 << 24))
            {
                range <<= 8;
                code = (code << 8) | Leggi();
            }
        }
        return r;
    }

    // numero letto a bit, un contesto per ciascun bit
    public uint Albero(ushort[] p, int base_, int bit)
    {
        // m starts at 1 and gains one bit per step, so it walks a binary tree of contexts. For
        // example, with bit=3 and decoded bits 1,0,1, m goes 1, 3, 6, 13, and 13-8 = 5.
        uint m = 1;
        for (int i = 0; i < bit; i++)
        {
            m = (m << 1) + Bit(p, base_ + (int)m);
        }
        return m - (uint)(1 << bit);
    }

    private uint AlberoRovescio(ushort[] p, int base_, int bit)
    {
        // Follows the same tree walk, but the first bit decoded is the least significant. For
        // example, bits 1,0,1 give r = 1+4 = 5, and bits 1,1,0 give r = 3.
        uint m = 1, r = 0;
        for (int i = 0; i < bit; i++)
        {
            uint c = Bit(p, base_ + (int)m);
            m = (m << 1) + c;
            r |= c << i;
        }
        return r;
    }

    // Distanza 1 e' il byte appena scritto.
    private byte Indietro(uint distanza)
    {
        // When the distance exceeds pos, it wraps to the end of the window. For example, dim 4096,
        // pos 2 and distance 3 give index 4095.
        return finestra[distanza <= pos ? pos - distanza : dim - distanza + pos];
    }

    private void Metti(byte b)
    {
        finestra[pos++] = b;
        totale++;
        if (pos == dim)
        {
            // Delivers the tail from consegnato up to the end before pos wraps, so no undelivered
            // byte is overwritten.
            uscita(finestra, (int)consegnato, (int)(dim - consegnato));
            pos = 0;
            consegnato = 0;
        }
    }

    // proprieta': 225 combinazioni di lc/lp/pb; poi 4 byte di dimensione del dizionario
    public void Decomprimi(Action avanzamento)
    {
        int prop = Leggi();
        if (prop >= 225)
        {
            throw new InvalidDataException("proprieta' LZMA non valide");
        }
        // prop equals (pb*5+lp)*9+lc. For example, 93 gives lc=3, then 10 gives lp=0 and pb=2.
        int lc = prop % 9;
        prop /= 9;
        int lp = prop % 5;
        int pb = prop / 5;
        uint dizionario = 0;
        for (int i = 0; i < 4; i++)
        {
            // The size is little-endian; it is raised to at least 4096 and rejected above 2^29
            // before allocating the window.
            dizionario |= (uint)Leggi() << (8 * i);
        }
        if (dizionario < 4096)
        {
            dizionario = 4096;
        }
        if (dizionario > (1u << 29))
        {
            throw new InvalidDataException("dizionario LZMA troppo grande");
        }

        // The 64-bit length is little-endian. If all eight bytes are 0xFF the length is unknown,
        // and only the end marker stops decoding.
        ulong daFare = 0;
        bool finitoIndicato = false;
        for (int i = 0; i < 8; i++)
        {
            byte b = Leggi();
            if (b != 0xFF)
            {
                finitoIndicato = true;
            }
            daFare |= (ulong)b << (8 * i);
        }

        finestra = new byte[dizionario];
        dim = dizionario;

        if (Leggi() != 0) // primo byte del flusso e' sempre zero
        {
            throw new InvalidDataException("flusso LZMA non valido");
        }
        // code is primed with the next four bytes of the stream.
        range = 0xFFFFFFFF;
        code = 0;
        for (int i = 0; i < 4; i++)
        {
            code = (code << 8) | Leggi();
        }
        // A code equal to the full range cannot lie inside the interval.
        if (code == range)
        {
            throw new InvalidDataException("flusso LZMA non valido");
        }

        // Holds 768 contexts per literal coder, with one coder per combination of lp position bits
        // and the lc top bits of the previous byte. For example, lc=3 and lp=0 give 768*8 = 6144.
        ushort[] probLit = Nuove(768 << (lc + lp));
        // isMatch and isRep0Long are indexed stato*16+posState, which gives 12 states × 16.
        // posSlot holds 4 length groups × 64.
        ushort[] isMatch = Nuove(192);
        ushort[] isRep = Nuove(12);
        ushort[] isRep0 = Nuove(12);
        ushort[] isRep1 = Nuove(12);
        ushort[] isRep2 = Nuove(12);
        ushort[] isRep0Long = Nuove(192);
        ushort[] posSlot = Nuove(256);
        ushort[] posCoded = Nuove(115);
        ushort[] alinea = Nuove(16);

        Lunghezze lunMatch = new Lunghezze();
        Lunghezze lunRip = new Lunghezze();

        // The last four distances are stored minus one, which is why copies read Indietro(rep0 +
        // 1).
        uint rep0 = 0, rep1 = 0, rep2 = 0, rep3 = 0;
        // stato runs from 0 to 11; values below 7 mean the last symbol was a literal.
        int stato = 0;

        uint mascheraPb = (1u << pb) - 1;
        uint mascheraLp = (1u << lp) - 1;

        uint prossimoAvanzamento = 4 * 1024 * 1024;
        while (true)
        {
            if (finitoIndicato && daFare == 0)
            {
                break;
            }
            // Flushes at least once per megabyte, so output does not wait for the window to wrap.
            if (pos - consegnato >= 1024 * 1024)
            {
                uscita(finestra, (int)consegnato, (int)(pos - consegnato));
                consegnato = pos;
            }
            // The progress callback fires about every 4 MiB of output.
            if ((uint)totale >= prossimoAvanzamento)
            {
                prossimoAvanzamento = (uint)totale + 4 * 1024 * 1024;
                if (avanzamento != null)
                {
                    avanzamento();
                }
            }

            uint posState = (uint)totale & mascheraPb;
            if (Bit(isMatch, (stato << 4) + (int)posState) == 0)
            {
                // literal: il contesto dipende dalla posizione e dal byte precedente
                uint precedente = totale > 0 ? Indietro(1) : 0u;
                // For example, lc=3, lp=0 and previous byte 0xA5 give 0xA5>>5 = 5, so baseLit =
                // 768*5 = 3840.
                int baseLit = 768 * ((int)(((uint)totale & mascheraLp) << lc) + (int)(precedente >> (8 - lc)));

                uint simbolo = 1;
                if (stato >= 7)
                {
                    // dopo una corrispondenza: serve anche il byte alla distanza rep0
                    uint match = Indietro(rep0 + 1);
                    while (simbolo < 0x100)
                    {
                        // Bits of the byte at rep0 select the 0x100 or 0x200 half of the coder.
                        // After the first mismatch, the rest is decoded with the plain contexts.
                        uint bit = (match >> 7) & 1;
                        match <<= 1;
                        uint b = Bit(probLit, baseLit + ((1 + (int)bit) << 8) + (int)simbolo);
                        simbolo = (simbolo << 1) | b;
                        if (bit != b)
                        {
                            while (simbolo < 0x100)
                            {
                                simbolo = (simbolo << 1) | Bit(probLit, baseLit + (int)simbolo);
                            }
                            break;
                        }
                    }
                }
                else
                {
                    while (simbolo < 0x100)
                    {
                        simbolo = (simbolo << 1) | Bit(probLit, baseLit + (int)simbolo);
                    }
                }
                // simbolo carries a leading 1 at bit 8, which is removed here.
                Metti((byte)(simbolo - 0x100));
                // States 0–3 become 0, states 4–9 drop by 3, and states 10–11 drop by 6.
                stato = stato < 4 ? 0 : stato < 10 ? stato - 3 : stato - 6;
                if (finitoIndicato)
                {
                    daFare--;
                }
                continue;
            }

            uint lunghezza;
            if (Bit(isRep, stato) != 0)
            {
                // ridistanza: riusa una delle ultime distanze usate
                if (totale == 0)
                {
                    // A repeated distance needs earlier output to refer to.
                    throw new InvalidDataException("flusso LZMA non valido");
                }
                if (Bit(isRep0, stato) == 0)
                {
                    if (Bit(isRep0Long, (stato << 4) + (int)posState) == 0)
                    {
                        // un solo byte alla distanza piu' recente
                        stato = stato < 7 ? 9 : 11;
                        Metti(Indietro(rep0 + 1));
                        if (finitoIndicato)
                        {
                            daFare--;
                        }
                        continue;
                    }
                }
                else
                {
                    // The chosen distance moves to rep0 and the ones before it shift down one
                    // place. rep3 changes only when rep3 itself is chosen.
                    uint distanza;
                    if (Bit(isRep1, stato) == 0)
                    {
                        distanza = rep1;
                    }
                    else
                    {
                        if (Bit(isRep2, stato) == 0)
                        {
                            distanza = rep2;
                        }
                        else
                        {
                            distanza = rep3;
                            rep3 = rep2;
                        }
                        rep2 = rep1;
                    }
                    rep1 = rep0;
                    rep0 = distanza;
                }
                lunghezza = lunRip.Leggi(this, posState);
                stato = stato < 7 ? 8 : 11;
            }
            else
            {
                // A new distance pushes the older ones down, and rep3's old value is dropped.
                rep3 = rep2;
                rep2 = rep1;
                rep1 = rep0;

                lunghezza = lunMatch.Leggi(this, posState);
                stato = stato < 7 ? 7 : 10;
                // The length is still minus two here, so the groups are lengths 2, 3, 4 and 5 or
                // more, each with 64 contexts.
                uint slot = Albero(posSlot, (int)(lunghezza < 4 ? lunghezza : 3) << 6, 6);
                if (slot < 4)
                {
                    rep0 = slot;
                }
                else
                {
                    // For example, slot 9 gives cifre 3 and rep0 = 3<<3 = 24, then three reverse
                    // bits at base 24-9 = 15 give 24..31. Slot 14 gives 128 plus Diretti(2)<<4
                    // plus four alinea bits.
                    int cifre = (int)((slot >> 1) - 1);
                    rep0 = (2 | (slot & 1)) << cifre;
                    if (slot < 14)
                    {
                        rep0 += AlberoRovescio(posCoded, (int)(rep0 - slot), cifre);
                    }
                    else
                    {
                        rep0 += Diretti(cifre - 4) << 4;
                        rep0 += AlberoRovescio(alinea, 0, 4);
                    }
                }
                if (rep0 == 0xFFFFFFFF)
                {
                    // segnale di fine
                    break;
                }
                // A new match after the declared length is used up is invalid.
                if (finitoIndicato && daFare == 0)
                {
                    throw new InvalidDataException("flusso LZMA non valido");
                }
                // The distance must fall within the window and within the bytes already written.
                if (rep0 >= dim || rep0 >= totale)
                {
                    throw new InvalidDataException("distanza LZMA non valida");
                }
            }

            // The length readers return 0..271, so lengths run from 2 to 273.
            lunghezza += 2;
            if (finitoIndicato && lunghezza > daFare)
            {
                throw new InvalidDataException("flusso LZMA non valido");
            }
            // Copies byte by byte so overlaps work. For example, rep0 0 with length 5 repeats the
            // last byte five times.
            for (uint k = 0; k < lunghezza; k++)
            {
                Metti(Indietro(rep0 + 1));
            }
            if (finitoIndicato)
            {
                daFare -= lunghezza;
            }
        }
        // Delivers the remaining slice and reports progress once more at the end.
        if (pos > consegnato)
        {
            uscita(finestra, (int)consegnato, (int)(pos - consegnato));
        }
        consegnato = pos;
        if (avanzamento != null)
        {
            avanzamento();
        }
    }

    /// <summary>
    /// Match lengths and repeat lengths each keep their own tables. The bassi and medi arrays hold
    /// one 8-context tree for each of up to 16 posStates.
    /// </summary>
    private sealed class Lunghezze
    {
        private readonly ushort[] scelta = Nuove(2);
        private readonly ushort[] bassi = Nuove(16 * 8);
        private readonly ushort[] medi = Nuove(16 * 8);
        private readonly ushort[] alti = Nuove(256);

        /// <summary>
        /// For example, scelta bits 1 then 0 with tree value 5 return 13, which becomes length 15
        /// after the +2 in Decomprimi.
        /// </summary>
        public uint Leggi(DecoLzma d, uint posState)
        {
            if (d.Bit(scelta, 0) == 0)
            {
                return d.Albero(bassi, (int)posState << 3, 3);
            }
            if (d.Bit(scelta, 1) == 0)
            {
                return 8 + d.Albero(medi, (int)posState << 3, 3);
            }
            return 16 + d.Albero(alti, 0, 8);
        }
    }
}
