namespace X3 { class Y {} }
