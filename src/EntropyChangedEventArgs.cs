/*
 * Event data carrying the entropy bytes before and after a change; the constructor stores both
 * arrays as given, without copying them.
 */
using System;

namespace Obrabex.Sdx.EsiLibrary
{
  public class EntropyChangedEventArgs : EventArgs
  {
    public EntropyChangedEventArgs(byte[] oldData,
                                    byte[] newData)
    {
      OldEntropy = oldData;
      NewEntropy = newData;
    }

    public byte[] OldEntropy { get; private set; }
    public byte[] NewEntropy { get; private set; }
  }
}
