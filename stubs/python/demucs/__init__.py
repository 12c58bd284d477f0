# Stand-in for the Demucs package (facebookresearch/demucs), which no registry here serves with
# its model weights. It offers only what ZalreDor's probe and runner call: pretrained.get_model
# and apply.apply_model. The "model" is no learned network: it splits the mix into the named
# sources with fixed frequency filters.
