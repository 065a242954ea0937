using System.Buffers.Binary;
using System.Text.Json;
using IxvoTo.Core.Dsp.Tube;

namespace IxvoTo.Core.Audio;
