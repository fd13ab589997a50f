using SmartSDR.Applications;

using SmartSDR.ViewModels;
using DAXWPF.Audio;
