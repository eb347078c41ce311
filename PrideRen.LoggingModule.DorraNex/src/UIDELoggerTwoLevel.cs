/*
 * Holds references to a pair of UIDELoggerLevel rows.
 */
using UnityEngine;

namespace PrideRen.LoggingModule.DorraNex
{
    public class UIDELoggerTwoLevel : MonoBehaviour
    {
        public UIDELoggerLevel level1;
        public UIDELoggerLevel level2;
    }
}
